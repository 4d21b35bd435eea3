/*
 * Turns the BepInEx config file into per-ship and per-station settings and registers gameplay
 * entries with ServerSync. Initialize binds everything once, fills the lookup tables, and wires
 * change events so that synchronized edits queue a refresh through Launch. The local hammer
 * setting calls its own handler instead. Other code reads the results through the
 * Get/TryGet/Resolve methods. In those methods, -1 (and 0 for cargo size) leaves the prefab's
 * value in place.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using ServerSync;
using UnityEngine;

namespace TortaVel
{
    internal static class ModConfig
    {
        /// <summary>
        /// ServerSync registry. BindSynced adds every gameplay entry to it, and Initialize adds the
        /// lock entry. The identifier and version fields are what ServerSync uses to match peers,
        /// and ModRequired demands the mod on both sides.
        /// </summary>
        private static readonly ConfigSync Sync = new ConfigSync("brivovel.beldevio.TortaVel")
        {
            DisplayName = "TortaVel",
            CurrentVersion = "1.8.4",
            MinimumRequiredVersion = "1.8.4",
            ModRequired = true
        };

        /// <summary>
        /// Keyed by the plain ship name, such as "Karve", and filled by BindShipRecipe. Ordinal
        /// comparison makes lookups case-sensitive, so "karve" finds nothing.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<string>> ShipRecipes =
            new Dictionary<string, ConfigEntry<string>>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by the schematic names taken from SchematicRecipeDefaults when Initialize runs.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<string>> SchematicRecipes =
            new Dictionary<string, ConfigEntry<string>>(StringComparer.Ordinal);
        /// <summary>
        /// Holds the synchronized width and height entries per ship. TryGetInventorySize reads them
        /// each time it is called, so the current synced values are used.
        /// </summary>
        private static readonly Dictionary<string, InventoryConfig> InventorySizes =
            new Dictionary<string, InventoryConfig>(StringComparer.Ordinal);

        /// <summary>
        /// Per-ship stat entries read by ResolveShipBaseStats. Float stats use -1 as "keep prefab",
        /// and the two int fields are tri-states (-1 keep, 0 false, 1 true).
        /// </summary>
        private sealed class ShipBaseConfig
        {
            internal ConfigEntry<float> Health, Mass, SailForceFactor, SailForceOffset;
            internal ConfigEntry<bool> OverrideSailForceOffset;
            internal ConfigEntry<float> PaddleForce, RudderSpeed, TurnForceSailing, TurnForcePaddling;
            internal ConfigEntry<float> ForwardDamping, SidewaysDamping, AngularDamping;
            internal ConfigEntry<float> WaterImpactDamage, UpsideDownDamage;
            internal ConfigEntry<int> AshlandsReady, NoRoofWear;
        }

        private static readonly Dictionary<string, ShipBaseConfig> ShipBaseStats =
            new Dictionary<string, ShipBaseConfig>(StringComparer.Ordinal);

        /// <summary>
        /// Station build costs as raw Prefab:Amount strings. They stay null until Initialize binds
        /// them.
        /// </summary>
        internal static ConfigEntry<string> ShipyardRecipe;
        internal static ConfigEntry<string> ScribeTableRecipe;
        internal static ConfigEntry<bool> AllowShipsToBeDestroyedUsingHammer;
        internal static bool Initialized { get; private set; }

        /// <summary>
        /// Binds the entries in a fixed order: general, ship recipes, station recipes, schematic
        /// recipes, inventory, then stats. Runs at most once; a second call or a null ConfigFile
        /// returns at once.
        /// </summary>
        internal static void Initialize(ConfigFile config)
        {
            if (Initialized || config == null) return;

            // While this is 1, ServerSync makes the server's values win for entries marked
            // SynchronizedConfig. The range clamps it to 0 or 1.
            ConfigEntry<int> lockConfiguration = config.Bind("1 - General", "Lock Configuration", 1,
                new ConfigDescription("1 = server config is authoritative for synchronized gameplay settings; 0 = clients may edit synchronized settings.", new AcceptableValueRange<int>(0, 1)));
            Sync.AddLockingConfigEntry(lockConfiguration);
            // Bound directly instead of through BindSynced, so it is never added to Sync and does
            // not trigger the gameplay refresh. Its change handler pushes the new value to ships
            // that are already loaded.
            AllowShipsToBeDestroyedUsingHammer = config.Bind("1 - General", "Allow Ships To Be Destroyed Using Hammer", true,
                new ConfigDescription("LOCAL ONLY (not synchronized and not affected by Lock Configuration). true = the Hammer Remove action can dismantle supported ships; false = Remove is disabled for ships."));
            AllowShipsToBeDestroyedUsingHammer.SettingChanged += OnLocalHammerRemovalChanged;

            // The Raft defaults to the literal "default" rather than an ingredient list and gets
            // its own description.
            BindShipRecipe(config, "Raft", "default", "Use 'default' to keep the vanilla Raft recipe, or Prefab:Amount pairs separated by commas.");
            BindShipRecipe(config, "Karve", "FineWood:30,BronzeNails:90,LeatherScraps:16,DeerHide:10,CoalPaste:20");
            BindShipRecipe(config, "Knarr", "FineWood:35,BronzeNails:120,LeatherScraps:14,TrollHide:12,CoalPaste:25");
            BindShipRecipe(config, "Snekke", "FineWood:40,IronNails:100,CoalPaste:30,TrollHide:16,ElderBark:30");
            BindShipRecipe(config, "Drakkar", "FineWood:45,IronNails:200,CoalPaste:40,WolfPelt:12,JuteRed:4");
            BindShipRecipe(config, "Holk", "YggdrasilWood:50,IronNails:400,ElderBark:50,LoxPelt:12,Tar:20");
            BindShipRecipe(config, "AshlandsDrakkar", "FineWood:50,IronNails:350,Tar:25,YggdrasilWood:40,CeramicPlate:40");

            ShipyardRecipe = BindSynced(config, "3 - Station Recipes", "Shipyard Station Recipe",
                "FineWood:30,BronzeNails:200,Coal:25,DeerHide:10,Resin:25", "Build cost. Format: Prefab:Amount,Prefab:Amount. Invalid recipes fall back to built-in defaults.");
            ScribeTableRecipe = BindSynced(config, "3 - Station Recipes", "Scribe Table Recipe",
                "FineWood:15,Wood:15,BronzeNails:55,LeatherScraps:15,Feathers:10", "Build cost. Format: Prefab:Amount,Prefab:Amount. Invalid recipes fall back to built-in defaults.");
            // Each pair supplies a schematic name, used as both config key and dictionary key, and
            // its default recipe string.
            foreach (KeyValuePair<string, string> schematicRecipe in SchematicRecipeDefaults.Values)
            {
                ConfigEntry<string> entry = BindSynced(config, "4 - Schematic Recipes",
                    schematicRecipe.Key, schematicRecipe.Value,
                    "Scribe Table cost for " + schematicRecipe.Key + ". Format: Prefab:Amount,Prefab:Amount.");
                SchematicRecipes[schematicRecipe.Key] = entry;
            }

            // A -1 default keeps the prefab's cargo size. Karve, Drakkar and AshlandsDrakkar get
            // explicit sizes.
            BindInventory(config, "Raft", -1, -1);
            BindInventory(config, "Karve", 3, 2);
            BindInventory(config, "Knarr", -1, -1);
            BindInventory(config, "Snekke", -1, -1);
            BindInventory(config, "Drakkar", 6, 4);
            BindInventory(config, "Holk", -1, -1);
            BindInventory(config, "AshlandsDrakkar", 8, 5);

            BindShipBaseStats(config, "Raft");
            BindShipBaseStats(config, "Karve");
            BindShipBaseStats(config, "Knarr");
            BindShipBaseStats(config, "Snekke");
            BindShipBaseStats(config, "Drakkar");
            BindShipBaseStats(config, "Holk");
            BindShipBaseStats(config, "AshlandsDrakkar");
            // Set only after every entry is bound, so OnGameplayConfigChanged ignores any change
            // events raised during binding.
            Initialized = true;
        }

        /// <summary>
        /// Returns the current synced string, or null for an unknown ship or before Initialize. The
        /// caller parses it, for example with RecipeSpec.BuildRequirements.
        /// </summary>
        internal static string GetShipRecipe(string shipName)
        {
            ConfigEntry<string> entry;
            return ShipRecipes.TryGetValue(shipName, out entry) ? entry.Value : null;
        }

        internal static string GetSchematicRecipe(string schematicName)
        {
            ConfigEntry<string> entry;
            return SchematicRecipes.TryGetValue(schematicName, out entry) ? entry.Value : null;
        }

        /// <summary>
        /// Starts from the prefab's current size and replaces each side only with a positive
        /// configured value. It returns false for an unknown ship, or when either side ends up
        /// non-positive.
        /// </summary>
        internal static bool TryGetInventorySize(string shipName, int currentWidth, int currentHeight,
            out int width, out int height)
        {
            width = currentWidth;
            height = currentHeight;
            ModConfig.InventoryConfig config;
            if (!InventorySizes.TryGetValue(shipName, out config)) return false;
            // Example: a Karve with width 3, height 2 and a 5x4 prefab gives 3x2 and true. A Raft
            // left at -1/-1 keeps 5x4. A 0x0 prefab with no override returns false.
            if (config.Width.Value > 0) width = config.Width.Value;
            if (config.Height.Value > 0) height = config.Height.Value;
            return width > 0 && height > 0;
        }

        /// <summary>
        /// The key is stored as "&lt;ship&gt; Recipe" under section "2 - Ship Recipes", and the
        /// dictionary entry is overwritten if the same ship is bound twice.
        /// </summary>
        private static void BindShipRecipe(ConfigFile config, string shipName, string defaultValue, string description = null)
        {
            ConfigEntry<string> entry = BindSynced(config, "2 - Ship Recipes",
                shipName + " Recipe", defaultValue,
                description ?? "Build cost for " + shipName + ". Format: Prefab:Amount,Prefab:Amount. Invalid recipes fall back to built-in defaults.");
            ShipRecipes[shipName] = entry;
        }

        private static void BindInventory(ConfigFile config, string shipName, int defaultWidth, int defaultHeight)
        {
            string storageDescription = " Set to -1 or 0 to keep the prefab's authored value. " +
                "Changes are synchronized; reload/re-enter the world after changing cargo dimensions so existing Container inventories are recreated safely.";
            // The range -1..20 lets BepInEx clamp out-of-range values. Both -1 and 0 mean "keep
            // prefab", because TryGetInventorySize only applies values above 0.
            ConfigEntry<int> width = BindSynced(config, "5 - Ship Inventory",
                shipName + " Inventory Width", defaultWidth,
                "Cargo inventory width (1-20; -1/0 = keep prefab)." + storageDescription,
                new AcceptableValueRange<int>(-1, 20));
            ConfigEntry<int> height = BindSynced(config, "5 - Ship Inventory",
                shipName + " Inventory Height", defaultHeight,
                "Cargo inventory height (1-20; -1/0 = keep prefab)." + storageDescription,
                new AcceptableValueRange<int>(-1, 20));
            InventorySizes[shipName] = new InventoryConfig(width, height);
        }

        private static void BindShipBaseStats(ConfigFile config, string shipName)
        {
            // Each ship gets its own section, such as "6 - Ship Stats - Holk", so the keys can
            // repeat across ships.
            string section = "6 - Ship Stats - " + shipName;
            string stackingDescription = " -1 = keep the authored prefab value. These are BASE values: Shipyard upgrades are " +
                "applied afterwards, and sailing-skill/runtime modifiers compose transiently during physics.";
            ModConfig.ShipBaseConfig entry = new ModConfig.ShipBaseConfig();
            entry.Health = BindSynced(config, section, "Base Health", -1f, "Base WearNTear health." + stackingDescription, new AcceptableValueRange<float>(-1f, 100000f));
            entry.Mass = BindSynced(config, section, "Base Mass", -1f, "Base Rigidbody mass." + stackingDescription, new AcceptableValueRange<float>(-1f, 100000f));
            entry.SailForceFactor = BindSynced(config, section, "Sail Force Factor", -1f, "Base Ship.m_sailForceFactor." + stackingDescription, new AcceptableValueRange<float>(-1f, 100f));
            // The offset may legally be negative, so -1 cannot serve as "keep". A separate flag
            // turns the override on instead.
            entry.OverrideSailForceOffset = BindSynced(config, section, "Override Sail Force Offset", false,
                "false = keep the authored prefab offset. true = use Sail Force Offset below. Lower values can reduce sail-induced heel; use carefully.");
            entry.SailForceOffset = BindSynced(config, section, "Sail Force Offset", 0f, "Base Ship.m_sailForceOffset used only when Override Sail Force Offset=true.", new AcceptableValueRange<float>(-100f, 100f));
            entry.PaddleForce = BindSynced(config, section, "Paddle Force", -1f, "Base Ship.m_backwardForce used by rowing/paddling." + stackingDescription, new AcceptableValueRange<float>(-1f, 100f));
            entry.RudderSpeed = BindSynced(config, section, "Rudder Speed", -1f, "Base Ship.m_rudderSpeed." + stackingDescription, new AcceptableValueRange<float>(-1f, 100f));
            entry.TurnForceSailing = BindSynced(config, section, "Turn Force Sailing", -1f, "Base Ship.m_stearVelForceFactor." + stackingDescription, new AcceptableValueRange<float>(-1f, 100f));
            entry.TurnForcePaddling = BindSynced(config, section, "Turn Force Paddling", -1f, "Base Ship.m_stearForce." + stackingDescription, new AcceptableValueRange<float>(-1f, 100f));
            entry.ForwardDamping = BindSynced(config, section, "Forward Damping", -1f, "Base Ship.m_dampingForward." + stackingDescription, new AcceptableValueRange<float>(-1f, 100f));
            entry.SidewaysDamping = BindSynced(config, section, "Sideways Damping", -1f, "Base Ship.m_dampingSideway." + stackingDescription, new AcceptableValueRange<float>(-1f, 100f));
            entry.AngularDamping = BindSynced(config, section, "Angular Damping", -1f, "Base Ship.m_angularDamping." + stackingDescription, new AcceptableValueRange<float>(-1f, 100f));
            entry.WaterImpactDamage = BindSynced(config, section, "Water Impact Damage", -1f, "Base Ship.m_waterImpactDamage." + stackingDescription, new AcceptableValueRange<float>(-1f, 10000f));
            entry.UpsideDownDamage = BindSynced(config, section, "Upside Down Damage", -1f, "Base Ship.m_upsideDownDmg." + stackingDescription, new AcceptableValueRange<float>(-1f, 10000f));
            entry.AshlandsReady = BindSynced(config, section, "Ashlands Ready", -1,
                "-1 = keep prefab, 0 = false, 1 = true. Controls Ship.m_ashlandsReady.", new AcceptableValueRange<int>(-1, 1));
            entry.NoRoofWear = BindSynced(config, section, "No Roof Weather Wear", -1,
                "-1 = keep prefab, 0 = normal weather wear, 1 = disable no-roof weather wear via WearNTear.m_noRoofWear.", new AcceptableValueRange<int>(-1, 1));
            ShipBaseStats[shipName] = entry;
        }

        /// <summary>
        /// Copies the baseline into resolved and overwrites only the fields whose config value is
        /// usable. An empty name or unknown ship returns the baseline untouched.
        /// </summary>
        internal static ShipStatSnapshot ResolveShipBaseStats(string shipName, ShipStatSnapshot baseline)
        {
            ModConfig.ShipBaseConfig config;
            if (string.IsNullOrEmpty(shipName) || !ShipBaseStats.TryGetValue(shipName, out config)) return baseline;
            ShipStatSnapshot resolved = baseline;
            ApplyNonNegative(config.Health.Value, ref resolved.Health);
            ApplyNonNegative(config.Mass.Value, ref resolved.Mass);
            ApplyNonNegative(config.SailForceFactor.Value, ref resolved.SailForceFactor);
            // Applied only when the flag is true and FastFloat.IsFinite accepts the value.
            // Negative offsets are allowed here, unlike the other stats.
            if (config.OverrideSailForceOffset.Value && FastFloat.IsFinite(config.SailForceOffset.Value))
                resolved.SailForceOffset = config.SailForceOffset.Value;
            ApplyNonNegative(config.PaddleForce.Value, ref resolved.PaddleForce);
            ApplyNonNegative(config.RudderSpeed.Value, ref resolved.RudderSpeed);
            ApplyNonNegative(config.TurnForceSailing.Value, ref resolved.TurnForceSailing);
            ApplyNonNegative(config.TurnForcePaddling.Value, ref resolved.TurnForcePaddling);
            ApplyNonNegative(config.ForwardDamping.Value, ref resolved.ForwardDamping);
            ApplyNonNegative(config.SidewaysDamping.Value, ref resolved.SidewaysDamping);
            ApplyNonNegative(config.AngularDamping.Value, ref resolved.AngularDamping);
            ApplyNonNegative(config.WaterImpactDamage.Value, ref resolved.WaterImpactDamage);
            ApplyNonNegative(config.UpsideDownDamage.Value, ref resolved.UpsideDownDamage);
            // -1 keeps the baseline flag, 1 sets true, 0 sets false. Clamping keeps the value
            // within -1..1.
            if (config.AshlandsReady.Value >= 0) resolved.AshlandsReady = config.AshlandsReady.Value == 1;
            if (config.NoRoofWear.Value >= 0) resolved.NoRoofWear = config.NoRoofWear.Value == 1;
            return resolved;
        }

        /// <summary>
        /// Zero counts as a valid override. For example, a Health of 0 replaces the baseline, and
        /// only negative or non-finite values such as -1 leave the target unchanged.
        /// </summary>
        private static void ApplyNonNegative(float configured, ref float target)
        {
            if (FastFloat.IsFinite(configured) && configured >= 0f) target = configured;
        }

        /// <summary>
        /// The common path for every gameplay entry. It attaches the range when one is given,
        /// registers the entry with ServerSync as synchronized, and subscribes it to the refresh
        /// handler.
        /// </summary>
        private static ConfigEntry<T> BindSynced<T>(ConfigFile config, string section, string key,
            T value, string description, AcceptableValueBase acceptable = null)
        {
            ConfigDescription descriptor = acceptable == null
                ? new ConfigDescription(description)
                : new ConfigDescription(description, acceptable);
            ConfigEntry<T> entry = config.Bind(section, key, value, descriptor);
            Sync.AddConfigEntry(entry).SynchronizedConfig = true;
            entry.SettingChanged += OnGameplayConfigChanged;
            return entry;
        }

        /// <summary>
        /// Any change to a synchronized entry, whether local or received from the server, queues
        /// one refresh through Launch once Initialize has finished.
        /// </summary>
        private static void OnGameplayConfigChanged(object sender, EventArgs args)
        {
            if (Initialized) Launch.QueueSynchronizedConfigurationRefresh();
        }

        private static void OnLocalHammerRemovalChanged(object sender, EventArgs args)
        {
            Launch.ApplyLocalHammerRemovalSettingToLoadedShips();
        }

        /// <summary>
        /// Returns true before Initialize has bound the entry, so removal stays allowed until the
        /// setting exists.
        /// </summary>
        internal static bool IsHammerShipRemovalAllowed()
        {
            return AllowShipsToBeDestroyedUsingHammer == null || AllowShipsToBeDestroyedUsingHammer.Value;
        }

        /// <summary>
        /// Pairs the two cargo dimension entries for one ship. The references are readonly, but
        /// their values can change through sync.
        /// </summary>
        private sealed class InventoryConfig
        {
            internal readonly ConfigEntry<int> Width;
            internal readonly ConfigEntry<int> Height;
            internal InventoryConfig(ConfigEntry<int> width, ConfigEntry<int> height)
            {
                Width = width;
                Height = height;
            }
        }
    }
}
