/*
 * Wraps every use of ConditionalConfigSync. Initialize builds one ConfigSync for the plugin and
 * stores it, and the two Add methods then register BepInEx config entries on that instance, so
 * Initialize must run before either of them.
 */
using System.Runtime.CompilerServices;
using BepInEx.Configuration;

namespace VelviTra
{
    // All calls into ConditionalConfigSync. Everything that references its types lives here.
    // NoInlining keeps its assembly from loading unless these methods are actually called.
    internal static class ConfigSyncCompat
    {
        /// <summary>
        /// Held as object so no field type on this class names the library; the casts happen only
        /// inside the non-inlined methods. Null until Initialize runs.
        /// </summary>
        private static object configSync;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Initialize(string guid, string name, string version)
        {
            var sync = new ConditionalConfigSync.ConfigSync(guid)
            {
                DisplayName = name,
                CurrentVersion = version,
                MinimumRequiredVersion = version,
                ModRequired = false,
                ModRequirementMode = ConditionalConfigSync.ModRequirementMode.AllOptional
            };
            configSync = sync;
        }

        /// <summary>
        /// If Initialize has not run, the cast gives null and the call throws, so callers check
        /// ConfigSyncAvailable, which is set right before Initialize.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddLockingConfigEntry(ConfigEntry<bool> entry)
        {
            ((ConditionalConfigSync.ConfigSync)configSync).AddLockingConfigEntry(entry);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddConfigEntry<T>(ConfigEntry<T> entry, bool serverControlled)
        {
            ((ConditionalConfigSync.ConfigSync)configSync).AddConfigEntry(
                entry,
                serverControlled
                    ? ConditionalConfigSync.ConfigSyncMode.SyncAlways
                    : ConditionalConfigSync.ConfigSyncMode.IgnoreAll);
        }
    }
}
