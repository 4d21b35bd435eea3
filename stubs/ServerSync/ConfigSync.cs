// Plain stand-in (small working replacement) of the ServerSync library for building and running
// TortaVel here, not that library's code. Written from the plugin's callers. There is no network
// here: this machine is its own server, so every local value stands and nothing is overwritten.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    internal class ConfigSync
    {
        public string DisplayName { get; set; }
        public string CurrentVersion { get; set; }
        public string MinimumRequiredVersion { get; set; }
        public bool ModRequired { get; set; }

        private readonly Dictionary<ConfigEntryBase, OwnConfigEntryBase> configs = new Dictionary<ConfigEntryBase, OwnConfigEntryBase>();
        private OwnConfigEntryBase lockedConfig;

        public ConfigSync(string name)
        {
        }

        /// <summary>
        /// Keeps the entry that says whether the server's values are enforced; the return value
        /// wraps it like any synchronized entry.
        /// </summary>
        public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig)
        {
            SyncedConfigEntry<T> entry = new SyncedConfigEntry<T>(lockingConfig);
            lockedConfig = entry;
            return entry;
        }

        /// <summary>
        /// Adding the same config entry twice returns the wrapper kept the first time.
        /// </summary>
        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            if (configs.TryGetValue(configEntry, out OwnConfigEntryBase existing))
            {
                return (SyncedConfigEntry<T>)existing;
            }
            SyncedConfigEntry<T> entry = new SyncedConfigEntry<T>(configEntry);
            configs[configEntry] = entry;
            return entry;
        }
    }

    internal abstract class CustomSyncedValueBase
    {
        /// <summary>
        /// Set by subclasses when a value is held aside; nothing here ever reads it back, since no
        /// server value replaces the local one.
        /// </summary>
        public object LocalBaseValue;
        /// <summary>
        /// Always true: the local peer is the server and owns every value.
        /// </summary>
        public bool localIsOwner = true;

        public object BoxedValue { get; set; }

        /// <summary>
        /// The identifier, type and priority only order and name values on the wire, which does not
        /// exist here, so they are not kept.
        /// </summary>
        protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type, int priority)
        {
        }
    }
}
