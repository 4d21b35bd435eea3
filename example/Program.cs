/*
 * Plugins are loaded before the game starts, so what they set up is in place when ZNetScene,
 * ObjectDB and AudioMan wake. The report then compares the scene and hammer against the host's own
 * prefab names and reads recipes, status effects and ship data back from the game's singletons.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using TortaVel.Example;
using UnityEngine;

// The host: loads the plugin from BepInEx/plugins (or the path given), starts the game around it
// and prints what the plugin did.
string gameRoot = Directory.GetCurrentDirectory();
string pluginPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins");
var plugins = GameHost.LoadPlugins(pluginPath, gameRoot);
// Anything whose name is outside this set counts as added by a plugin.
var gamePrefabs = GameHost.StartGame().Select(p => p.name).ToHashSet();

Console.WriteLine();
foreach (BaseUnityPlugin plugin in plugins) Console.WriteLine("Plugin " + plugin.GetType().FullName + ", config file " + plugin.Config.ConfigFilePath);
Console.WriteLine("Prefabs added: " + string.Join(", ", ZNetScene.instance.m_prefabs.Select(p => p.name).Where(n => !gamePrefabs.Contains(n))));
PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
Console.WriteLine("Hammer pieces added: " + string.Join(", ", hammer.m_pieces.Select(p => p.name).Where(n => !gamePrefabs.Contains(n))));
Console.WriteLine("Recipes: " + ObjectDB.instance.m_recipes.Count);
foreach (Recipe recipe in ObjectDB.instance.m_recipes)
    Console.WriteLine("  " + recipe.name + " at " + (recipe.m_craftingStation != null ? recipe.m_craftingStation.name : "-") + ": " + Cost(recipe.m_resources));
Console.WriteLine("Status effects: " + string.Join(", ", ObjectDB.instance.m_StatusEffects.Select(s => s.name + " (" + s.m_name + ")")));
// Knarr, Snekke and Holk are not host prefabs, so they print only when a plugin added them.
foreach (string name in GameHost.Ships.Concat(new[] { "Knarr", "Snekke", "Holk" }))
{
    GameObject ship = ZNetScene.instance.m_prefabs.Find(p => p.name == name);
    if (ship == null) continue;
    // Inactive children count; the Karve's piece_chest prints as "2x2".
    Container chest = ship.GetComponentsInChildren<Container>(true).FirstOrDefault();
    Console.WriteLine("Ship " + name + ": cargo " + (chest != null ? chest.m_width + "x" + chest.m_height : "-") + ", cost " + Cost(ship.GetComponent<Piece>()?.m_resources));
}

// A null array prints "-", and entries without an item are left out.
static string Cost(Piece.Requirement[] requirements) =>
    requirements == null ? "-" : string.Join(", ", requirements.Where(r => r.m_resItem != null).Select(r => r.m_resItem.name + " x" + r.m_amount));
