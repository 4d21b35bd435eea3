/*
 * Wraps BepInEx config entries and custom values so each can hold a separate local value.
 * OwnConfigEntryBase holds that local value and a sync flag. SyncedConfigEntry<T> reads and writes
 * its ConfigEntry<T> directly. CustomSyncedValue<T> stores its value through the inherited
 * BoxedValue.
 */
using System.ComponentModel;
using BepInEx;
using BepInEx.Configuration;
using JetBrains.Annotations;

namespace ServerSync
{
    [PublicAPI]
    internal abstract class OwnConfigEntryBase
    {
        /// <summary>
        /// The underlying BepInEx entry, exposed untyped so entries of any T can be handled through
        /// the base type.
        /// </summary>
        public abstract ConfigEntryBase BaseConfig { get; }
        /// <summary>
        /// When non-null, a separate local value is held, and AssignLocalValue writes here instead
        /// of to the live value.
        /// </summary>
        public object? LocalBaseValue;
        public bool SynchronizedConfig = true;
    }

    [PublicAPI]
    internal class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public readonly ConfigEntry<T> SourceConfig;

        /// <summary>
        /// Keeps a reference to the given entry; reads and writes of Value go straight through to
        /// it.
        /// </summary>
        public SyncedConfigEntry(ConfigEntry<T> sourceConfig) => SourceConfig = sourceConfig;
        
        public override ConfigEntryBase BaseConfig => SourceConfig;

        public T Value
        {
            get => SourceConfig.Value;
            set => SourceConfig.Value = value;
        }

        public void AssignLocalValue(T value)
        {
            // A null LocalBaseValue means no separate local value is held, so the assignment
            // changes the config entry itself.
            if (LocalBaseValue == null)
            {
                Value = value;
            }
            else
            {
                LocalBaseValue = value;
            }
        }
    }

    [PublicAPI]
    internal sealed class CustomSyncedValue<T> : CustomSyncedValueBase
    {
        public T Value
        {
            // Unboxes with a direct cast, so a stored value of another type throws
            // InvalidCastException.
            get => (T)BoxedValue;
            set => BoxedValue = value!;
        }

        public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default!, int priority = 0) : base(configSync, identifier, typeof(T), priority)
        {
            Value = value;
        }

        /// <summary>
        /// Writes the live value only when the inherited localIsOwner is true; otherwise only
        /// LocalBaseValue changes.
        /// </summary>
        public void AssignLocalValue(T value)
        {
            if (localIsOwner)
            {
                Value = value;
            }
            else
            {
                LocalBaseValue = value;
            }
        }
    }

    internal class ConfigurationManagerAttributes
    {
        /// <summary>
        /// The JetBrains attribute marks this field as used implicitly, so analyzers do not report
        /// it as unused.
        /// </summary>
        [UsedImplicitly]
        public bool? ReadOnly = false;
    }
}
