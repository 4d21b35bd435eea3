using System;
using System.Collections.Generic;
using UnityEngine;
namespace TortaVel;
/// <summary>
/// Turns the loaded schematics into ship upgrades. Each schematic named
/// Schematic&lt;Ship&gt;&lt;Part&gt; gives one ShipExtension that costs that schematic once. The
/// lists keep the schematics' order, which is the Shipyard's priority order.
/// </summary>
public class ShipExtensionFactory
{
    private const string Prefix = "Schematic";

    // AshlandsDrakkar is tested before Drakkar, so "SchematicAshlandsDrakkar..." is never read as
    // a Drakkar. Raft has no schematics.
    private static readonly ShipExtension.ShipType[] ShipOrder =
    {
        ShipExtension.ShipType.AshlandsDrakkar, ShipExtension.ShipType.Drakkar, ShipExtension.ShipType.Karve,
        ShipExtension.ShipType.Knarr, ShipExtension.ShipType.Snekke, ShipExtension.ShipType.Holk
    };

    // Functional parts keep decorType Default. Crates is not here: it is ResistSlash on the
    // Drakkar and ResistBlunt elsewhere (see GetPart).
    private static readonly Dictionary<string, ShipExtension.ShipExtensionType> PartTypes = new Dictionary<string, ShipExtension.ShipExtensionType>
    {
        ["Shields"] = ShipExtension.ShipExtensionType.Health,
        ["Lights"] = ShipExtension.ShipExtensionType.Light,
        ["Anchor"] = ShipExtension.ShipExtensionType.Anchor,
        ["NamePlate"] = ShipExtension.ShipExtensionType.NamePlate,
        ["Armor"] = ShipExtension.ShipExtensionType.Armor,
        ["Tent"] = ShipExtension.ShipExtensionType.Shelter,
        ["Oar"] = ShipExtension.ShipExtensionType.Oars,
        ["Oars"] = ShipExtension.ShipExtensionType.Oars,
        ["Ropes"] = ShipExtension.ShipExtensionType.Ropes,
        ["Bag"] = ShipExtension.ShipExtensionType.ResistBlunt,
        ["Barrels"] = ShipExtension.ShipExtensionType.ResistBlunt
    };

    // Same order as ShipExtensionManager's DrakkarHeadNames: skull, carnyx, dragon, oseberg.
    private static readonly Dictionary<string, ShipExtension.ExtensionDecorType> HeadTypes = new Dictionary<string, ShipExtension.ExtensionDecorType>
    {
        ["HeadSkull"] = ShipExtension.ExtensionDecorType.Default,
        ["HeadCernyx"] = ShipExtension.ExtensionDecorType.One,
        ["HeadDragon"] = ShipExtension.ExtensionDecorType.Two,
        ["HeadOsberg"] = ShipExtension.ExtensionDecorType.Three
    };

    // Sail colour -> texture name. decorType is that name's index in Launch.sailNames, the order
    // Launch.texturesDrakkar is loaded in and the index ShipExtensionManager paints with.
    // Black takes sailDark by name. No other name fits Hound, Druid, Wolf or Raven, so they take
    // the remaining textures in list order:
    //   Default -> default_drakkar 0, Blue -> blue_drakkar 1, Hound -> torn_drakkar 2,
    //   Green -> green_drakkar 3, Transparent -> transparent_drakkar 4, White -> white_drakkar 5,
    //   Druid -> sailCross 6, Wolf -> yellow_drakkar 7, Black -> sailDark 8, Raven -> sailVegvisir 9.
    private static readonly Dictionary<string, string> SailTextures = new Dictionary<string, string>
    {
        ["Default"] = "default_drakkar",
        ["Blue"] = "blue_drakkar",
        ["Hound"] = "torn_drakkar",
        ["Green"] = "green_drakkar",
        ["Transparent"] = "transparent_drakkar",
        ["White"] = "white_drakkar",
        ["Druid"] = "sailCross",
        ["Wolf"] = "yellow_drakkar",
        ["Black"] = "sailDark",
        ["Raven"] = "sailVegvisir"
    };

    public List<ShipExtension> list = new List<ShipExtension>();
    public List<ShipExtension> listKarve = new List<ShipExtension>();
    public List<ShipExtension> listSnekke = new List<ShipExtension>();
    public List<ShipExtension> listKnarr = new List<ShipExtension>();
    public List<ShipExtension> listDrakkar = new List<ShipExtension>();
    public List<ShipExtension> listAshlandsDrakkar = new List<ShipExtension>();
    public List<ShipExtension> listHolk = new List<ShipExtension>();

    /// <summary>
    /// Builds new lists from the schematics, so lists handed out by an earlier call stay as they
    /// were. It runs in the scene's Awake prefix, so nothing here reads ZNetScene.instance.
    /// </summary>
    public void init(ZNetScene scene, List<GameObject> scrolls)
    {
        list = new List<ShipExtension>();
        listKarve = new List<ShipExtension>();
        listSnekke = new List<ShipExtension>();
        listKnarr = new List<ShipExtension>();
        listDrakkar = new List<ShipExtension>();
        listAshlandsDrakkar = new List<ShipExtension>();
        listHolk = new List<ShipExtension>();
        if (scrolls == null) return;
        foreach (GameObject scroll in scrolls)
        {
            if (scroll == null) continue;
            ItemDrop itemDrop = scroll.GetComponent<ItemDrop>();
            if (itemDrop == null) { Debug.LogWarning("[TortaVel] Schematic has no ItemDrop: " + scroll.name); continue; }
            ShipExtension extension = Create(scroll.name, itemDrop);
            if (extension == null) { Debug.LogWarning("[TortaVel] Schematic name gives no ship upgrade: " + scroll.name); continue; }
            List<ShipExtension> shipList = GetShipList(extension.shipType);
            // One entry per type and decorType on each ship; a repeat would never be reached.
            if (shipList.Exists(x => x.type == extension.type && x.decorType == extension.decorType)) { Debug.LogWarning("[TortaVel] Duplicate ship upgrade skipped: " + scroll.name); continue; }
            list.Add(extension);
            shipList.Add(extension);
        }
    }

    /// <summary>
    /// Returns null when the name has no known ship or part.
    /// </summary>
    private static ShipExtension Create(string name, ItemDrop itemDrop)
    {
        if (string.IsNullOrEmpty(name) || !name.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        string rest = name.Substring(Prefix.Length);
        foreach (ShipExtension.ShipType ship in ShipOrder)
        {
            string shipName = ship.ToString();
            if (!rest.StartsWith(shipName, StringComparison.Ordinal)) continue;
            if (!GetPart(ship, rest.Substring(shipName.Length), out ShipExtension.ShipExtensionType type, out ShipExtension.ExtensionDecorType decor)) return null;
            var extension = new ShipExtension { shipType = ship, type = type, decorType = decor };
            // The schematic itself is the only cost; the Shipyard takes it from its container and
            // a destroyed ship drops it again.
            extension.m_requirements.Add(new ShipExtension.Requirement { m_resItem = itemDrop, m_amount = 1 });
            return extension;
        }
        return null;
    }

    private static bool GetPart(ShipExtension.ShipType ship, string part, out ShipExtension.ShipExtensionType type, out ShipExtension.ExtensionDecorType decor)
    {
        decor = ShipExtension.ExtensionDecorType.Default;
        // Only the Drakkar has a second storage slot.
        if (part == "Crates") { type = ship == ShipExtension.ShipType.Drakkar ? ShipExtension.ShipExtensionType.ResistSlash : ShipExtension.ShipExtensionType.ResistBlunt; return true; }
        if (PartTypes.TryGetValue(part, out type)) return true;
        type = ShipExtension.ShipExtensionType.Head;
        if (HeadTypes.TryGetValue(part, out decor)) return true;
        type = ShipExtension.ShipExtensionType.PaintOne;
        int index = part.StartsWith("Sail", StringComparison.Ordinal) && SailTextures.TryGetValue(part.Substring(4), out string texture) ? Array.IndexOf(Launch.sailNames, texture) : -1;
        decor = index >= 0 ? (ShipExtension.ExtensionDecorType)index : ShipExtension.ExtensionDecorType.Default;
        if (index >= 0) return true;
        type = ShipExtension.ShipExtensionType.Other;
        return false;
    }

    private List<ShipExtension> GetShipList(ShipExtension.ShipType ship)
    {
        switch (ship)
        {
            case ShipExtension.ShipType.Karve: return listKarve;
            case ShipExtension.ShipType.Snekke: return listSnekke;
            case ShipExtension.ShipType.Knarr: return listKnarr;
            case ShipExtension.ShipType.Drakkar: return listDrakkar;
            case ShipExtension.ShipType.AshlandsDrakkar: return listAshlandsDrakkar;
            // Holk; ShipOrder never yields a Raft.
            default: return listHolk;
        }
    }
}
