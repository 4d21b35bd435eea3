using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace TortaVel.Example
{
    /// <summary>
    /// Does the host's part around the plugin: loads it as BepInEx's chainloader does, then plays the
    /// game's start (title screen, ZNetScene with the game's own prefabs, ObjectDB, AudioMan), each
    /// woken the way Unity wakes it. The game's prefabs are plain objects with only what the plugin
    /// looks up by name.
    /// </summary>
    public static class GameHost
    {
        /// <summary>Materials the plugin's costs and fishnet conversions name.</summary>
        public static readonly string[] Materials =
        {
            "Wood", "FineWood", "RoundLog", "YggdrasilWood", "Blackwood", "ElderBark", "Resin", "Coal", "CharcoalResin", "Tar", "Guck",
            "Copper", "Tin", "Bronze", "BronzeNails", "Iron", "IronNails", "Chain", "BlackMetal", "FlametalNew", "Carapace", "CeramicPlate",
            "LeatherScraps", "DeerHide", "TrollHide", "WolfPelt", "LoxPelt", "AskHide", "Feathers", "LinenThread", "JuteRed", "Wisp",
            "FishingBait", "FishingBaitSwamp", "FishingBaitPlains", "FishingBaitOcean", "FishingBaitMistlands", "FishingBaitForest",
            "FishingBaitDeepNorth", "FishingBaitCave", "FishingBaitAshlands",
            "Fish1", "Fish2", "Fish3", "Fish4_cave", "Fish5", "Fish6", "Fish7", "Fish8", "Fish9", "Fish10", "Fish11", "Fish12"
        };

        public static readonly string[] Ships = { "Raft", "Karve", "VikingShip", "VikingShip_Ashlands" };

        /// <summary>Loads every plugin in a folder (or one dll) and puts each on a new GameObject, as the chainloader does.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(string path, string gameRoot)
        {
            Paths.ConfigPath = Path.Combine(gameRoot, "BepInEx", "config");
            string[] files = File.Exists(path) ? new[] { path } : Directory.GetFiles(path, "*.dll");
            var plugins = new List<BaseUnityPlugin>();
            foreach (string file in files)
            {
                string name = AssemblyName.GetAssemblyName(file).Name;
                // An assembly already loaded under that name is used as it is, so one process never
                // holds two copies of the plugin's statics.
                Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(file);
                foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null))
                {
                    var holder = new GameObject("BepInEx_Manager");
                    plugins.Add((BaseUnityPlugin)holder.AddComponent(type));
                }
            }
            return plugins;
        }

        /// <summary>The title screen, then the world: ZNet, ZNetScene (with the game's prefabs and any more given), ObjectDB and AudioMan.</summary>
        public static List<GameObject> StartGame(params GameObject[] moreGamePrefabs)
        {
            // The game ships MagicaCloth2; its assembly is loaded before any scene, as in the game.
            Assembly.Load("MagicaCloth2");
            new GameObject("FejdStartup").AddComponent<FejdStartup>();
            StandIn.Advance(0f);
            List<GameObject> prefabs = CreateGamePrefabs();
            prefabs.AddRange(moreGamePrefabs);
            Wake<ZNet>("_ZNet", net => { });
            Wake<ZNetScene>("_NetScene", scene => scene.m_prefabs = new List<GameObject>(prefabs));
            Wake<ObjectDB>("_ObjectDB", db => db.m_items = prefabs.Where(p => p.GetComponent<ItemDrop>() != null).ToList());
            Wake<AudioMan>("_AudioMan", audio => { });
            StandIn.Advance(0f);
            return prefabs;
        }

        /// <summary>Fills a component's fields before it wakes, as Unity loads a scene object's serialized values first.</summary>
        public static T Wake<T>(string name, Action<T> setup) where T : Component
        {
            var go = new GameObject(name);
            go.SetActive(false);
            T component = go.AddComponent<T>();
            setup(component);
            go.SetActive(true);
            return component;
        }

        /// <summary>The game's prefabs that the plugin looks up by name.</summary>
        public static List<GameObject> CreateGamePrefabs()
        {
            var prefabs = new List<GameObject>();
            foreach (string name in Materials) prefabs.Add(Item(name));
            GameObject raven = Prefab("Raven");
            GameObject workbench = Piece("piece_workbench", typeof(CraftingStation));
            workbench.GetComponent<CraftingStation>().m_name = "$piece_workbench";
            Child(workbench, "GuidePoint").AddComponent<GuidePoint>().m_ravenPrefab = raven;
            GameObject forge = Piece("forge", typeof(CraftingStation));
            forge.GetComponent<CraftingStation>().m_name = "$piece_forge";
            GameObject guardStone = Piece("guard_stone", typeof(PrivateArea));
            guardStone.GetComponent<PrivateArea>().m_connectEffect = Prefab("vfx_guardstone_connect");
            GameObject pieceTable = Prefab("_HammerPieceTable", typeof(PieceTable));
            pieceTable.GetComponent<PieceTable>().m_pieces = new List<GameObject> { workbench, forge, guardStone };
            GameObject hammer = Item("Hammer");
            hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = pieceTable.GetComponent<PieceTable>();
            prefabs.AddRange(new[] { raven, workbench, forge, guardStone, pieceTable, hammer, Prefab("CargoCrate", typeof(Container)) });
            var sizes = new Dictionary<string, (int w, int h)> { ["Raft"] = (1, 1), ["Karve"] = (2, 2), ["VikingShip"] = (6, 3), ["VikingShip_Ashlands"] = (7, 4) };
            foreach (string name in Ships)
            {
                GameObject ship = Piece(name, typeof(ZNetView), typeof(Ship), typeof(WearNTear), typeof(Rigidbody), typeof(ImpactEffect));
                Container chest = Child(ship, "piece_chest").AddComponent<Container>();
                chest.m_width = sizes[name].w; chest.m_height = sizes[name].h;
                ship.GetComponent<Piece>().m_resources = new[] { Requirement(prefabs, "Wood", 20), Requirement(prefabs, "Resin", 6) };
                prefabs.Add(ship);
            }
            return prefabs;
        }

        public static Piece.Requirement Requirement(List<GameObject> prefabs, string item, int amount)
        {
            return new Piece.Requirement { m_resItem = prefabs.Find(p => p.name == item).GetComponent<ItemDrop>(), m_amount = amount, m_recover = true };
        }

        public static GameObject Item(string name)
        {
            GameObject go = Prefab(name, typeof(ItemDrop));
            ItemDrop.ItemData.SharedData shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "$item_" + name.ToLowerInvariant();
            shared.m_maxStackSize = 50;
            return go;
        }

        public static GameObject Piece(string name, params Type[] components)
        {
            GameObject go = Prefab(name, components);
            go.AddComponent<Piece>().m_name = "$piece_" + name.ToLowerInvariant();
            return go;
        }

        /// <summary>A prefab is an asset: it gets no Unity messages; its instances do.</summary>
        public static GameObject Prefab(string name, params Type[] components)
        {
            var go = new GameObject(name);
            StandIn.MakeAsset(go);
            foreach (Type type in components) go.AddComponent(type);
            return go;
        }

        public static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }
    }
}
