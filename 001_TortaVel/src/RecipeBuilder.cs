using System.Collections.Generic;
using UnityEngine;

namespace TortaVel
{
    /// <summary>
    /// Builds the crafting recipes of the schematics (at the Scribe Table) and of the plugin's
    /// items (at the game's own stations). Every call makes a new list of new recipes from the
    /// current configuration.
    /// </summary>
    public class RecipeBuilder
    {
        /// <summary>
        /// Plugin item recipes: item prefab -> station (a hammer piece with a CraftingStation) and
        /// cost as Prefab:Amount. Each recipe makes one item.
        /// </summary>
        internal static readonly Dictionary<string, (string Station, string Cost)> ItemRecipes = new Dictionary<string, (string Station, string Cost)>
        {
            ["SailInk"] = ("piece_workbench", "Coal:3,Resin:2"),
            ["CoalPaste"] = ("piece_workbench", "Coal:2,Resin:1"),
            ["HelmetPirateBandana"] = ("piece_workbench", "LinenThread:5,LeatherScraps:2"),
            ["HelmetPirateHat"] = ("piece_workbench", "TrollHide:4,LeatherScraps:4,Feathers:2"),
            ["SledgeAnchor"] = ("forge", "Iron:20,Wood:5,LeatherScraps:5"),
            ["CapeSailor"] = ("piece_workbench", "TrollHide:6,Tar:2,LeatherScraps:4"),
            ["ShieldSteering"] = ("forge", "Wood:10,Bronze:4,LeatherScraps:4"),
            ["SwordSaber"] = ("forge", "Iron:8,Wood:2,LeatherScraps:3")
        };

        /// <summary>
        /// Schematics cost what ModConfig says, falling back to SchematicRecipeDefaults; a built-in
        /// cost that does not parse or names a missing item skips its recipe. Requirement items
        /// are looked up by prefab name in objectDbItems.
        /// </summary>
        public List<Recipe> createRecipes(List<GameObject> objectDbItems, List<GameObject> scrolls, GameObject scribeTable, List<GameObject> items, PieceTable pieceTable)
        {
            List<Recipe> recipes = new List<Recipe>();
            CraftingStation scribe = scribeTable != null ? scribeTable.GetComponent<CraftingStation>() : null;
            if (scribe == null) Debug.LogWarning("[TortaVel] Scribe Table has no CraftingStation. Schematic recipes skipped.");
            else if (scrolls != null)
            {
                foreach (GameObject scroll in scrolls)
                {
                    ItemDrop itemDrop = GetItemDrop(scroll);
                    if (itemDrop == null) continue;
                    string defaults;
                    if (!SchematicRecipeDefaults.Values.TryGetValue(scroll.name, out defaults)) { Debug.LogWarning("[TortaVel] No built-in recipe for " + scroll.name + ". Recipe skipped."); continue; }
                    List<Piece.Requirement> fallback = ParseBuiltIn(defaults, objectDbItems, scroll.name);
                    if (fallback == null) continue;
                    // A blank or "default" setting uses the built-in cost, as in ObjectRecipes.
                    string configured = ModConfig.GetSchematicRecipe(scroll.name);
                    List<Piece.Requirement> cost = string.IsNullOrWhiteSpace(configured) || string.Equals(configured.Trim(), "default", System.StringComparison.OrdinalIgnoreCase)
                        ? fallback
                        : RecipeSpec.BuildRequirements(configured, (prefab, amount) => Launch.objectRecipes.GetRequirement(prefab, amount, 0, objectDbItems), scroll.name, fallback);
                    recipes.Add(CreateRecipe(itemDrop, scribe, cost));
                }
            }
            if (items != null)
            {
                foreach (GameObject item in items)
                {
                    ItemDrop itemDrop = GetItemDrop(item);
                    if (itemDrop == null) continue;
                    (string Station, string Cost) entry;
                    if (!ItemRecipes.TryGetValue(item.name, out entry)) { Debug.LogWarning("[TortaVel] No recipe for item " + item.name + ". Recipe skipped."); continue; }
                    CraftingStation station = GetCraftingStation(entry.Station, pieceTable);
                    if (station == null) { Debug.LogWarning("[TortaVel] Missing crafting station " + entry.Station + " for " + item.name + ". Recipe skipped."); continue; }
                    List<Piece.Requirement> cost = ParseBuiltIn(entry.Cost, objectDbItems, item.name);
                    if (cost != null) recipes.Add(CreateRecipe(itemDrop, station, cost));
                }
            }
            return recipes;
        }

        private static Recipe CreateRecipe(ItemDrop itemDrop, CraftingStation station, List<Piece.Requirement> cost)
        {
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + itemDrop.gameObject.name;
            recipe.m_item = itemDrop;
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_craftingStation = station;
            recipe.m_minStationLevel = 1;
            recipe.m_resources = cost.ToArray();
            return recipe;
        }

        /// <summary>
        /// All or nothing: returns null, after a warning, when the built-in cost does not parse or
        /// names an item that is not in the list.
        /// </summary>
        private static List<Piece.Requirement> ParseBuiltIn(string value, List<GameObject> objectDbItems, string context)
        {
            List<RecipeIngredient> ingredients;
            string error;
            if (!RecipeSpec.TryParse(value, out ingredients, out error)) { Debug.LogWarning("[TortaVel] Invalid built-in recipe for " + context + ": " + error + ". Recipe skipped."); return null; }
            List<Piece.Requirement> requirements = new List<Piece.Requirement>();
            foreach (RecipeIngredient ingredient in ingredients)
            {
                Piece.Requirement requirement = Launch.objectRecipes.GetRequirement(ingredient.Prefab, ingredient.Amount, 0, objectDbItems);
                if (requirement == null) { Debug.LogWarning("[TortaVel] Built-in recipe for " + context + " references missing prefab '" + ingredient.Prefab + "'. Recipe skipped."); return null; }
                requirements.Add(requirement);
            }
            return requirements;
        }

        private static ItemDrop GetItemDrop(GameObject prefab)
        {
            if (prefab == null) return null;
            ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
            if (itemDrop == null) Debug.LogWarning("[TortaVel] No ItemDrop on " + prefab.name + ". Recipe skipped.");
            return itemDrop;
        }

        /// <summary>
        /// Only the hammer's pieces that carry a CraftingStation count, as in
        /// ObjectRecipes.initItems.
        /// </summary>
        private static CraftingStation GetCraftingStation(string name, PieceTable pieceTable)
        {
            GameObject gameObject = pieceTable != null && pieceTable.m_pieces != null ? pieceTable.m_pieces.Find(x => x != null && x.name == name) : null;
            return gameObject != null ? gameObject.GetComponent<CraftingStation>() : null;
        }
    }
}
