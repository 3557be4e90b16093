// Stand-in for the ConditionalConfigSync library: which settings a mod shares, and the one thing a
// server does to a client: while the locking entry is on, the server's values replace the values
// of the entries shared as SyncAlways, and of no others.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;

namespace ConditionalConfigSync
{
    public enum ModRequirementMode { AllOptional, AllRequired }

    public enum ConfigSyncMode { SyncAlways, IgnoreAll }

    [BepInPlugin("_shudnal.ConditionalConfigSync", "ConditionalConfigSync", "1.0.0")]
    public class ConditionalConfigSyncPlugin : BaseUnityPlugin { }

    public class ConfigSync
    {
        // Every sync made, one per mod.
        public static readonly List<ConfigSync> All = new();

        public string Name { get; }
        public string DisplayName { get; set; }
        public string CurrentVersion { get; set; }
        public string MinimumRequiredVersion { get; set; }
        public bool ModRequired { get; set; }
        public ModRequirementMode ModRequirementMode { get; set; }
        public ConfigEntry<bool> LockingEntry { get; private set; }
        public Dictionary<ConfigEntryBase, ConfigSyncMode> Entries { get; } = new();

        public ConfigSync(string name)
        {
            Name = name;
            All.Add(this);
        }

        public void AddLockingConfigEntry(ConfigEntry<bool> entry) => LockingEntry = entry;

        public void AddConfigEntry<T>(ConfigEntry<T> entry, ConfigSyncMode mode) => Entries[entry] = mode;

        // The server's values of this mod's settings, by section and key.
        public void ReceiveFromServer(IDictionary<(string Section, string Key), object> values)
        {
            if (LockingEntry == null || !LockingEntry.Value) return;
            foreach (var (entry, mode) in Entries)
                if (mode == ConfigSyncMode.SyncAlways && values.TryGetValue((entry.Section, entry.Key), out object value))
                    entry.BoxedValue = value;
        }
    }
}
