/*
 * Patches Keep only after checking its signature. BeforeKeep then answers for portal entries
 * alone, and checks once, lazily, whether Ross Portals is installed.
 */
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace VelviTra
{
    // When Elrivia lists its map markers and a town portal is among them, Ross Portals'
    // 'RossPortals_ShowOnMap' flag on that portal's ZDO decides whether it stays in the list.
    // With Ross Portals not installed there's nothing to ask, and every Elrivia marker keeps showing.
    internal static class RossPortalsMap
    {
        internal const string RossPortalsGuid = "com.rossdwest.rossportals";

        private static bool? loaded;

        /// <summary>
        /// Looked up in Chainloader's plugin list on first use and cached from then on.
        /// </summary>
        private static bool Loaded
        {
            get
            {
                if (!loaded.HasValue) loaded = Chainloader.PluginInfos.ContainsKey(RossPortalsGuid);
                return loaded.Value;
            }
        }

        internal static bool Setup(Harmony harmony)
        {
            System.Type marks = AccessTools.TypeByName("Elrivia.UI.MapMarks");
            MethodInfo keep = marks == null ? null : AccessTools.Method(marks, "Keep");
            if (keep == null) return false;

            // Harmony binds z and portal by name, so a Keep whose second or third parameter
            // differs in type or name is left unpatched.
            ParameterInfo[] parameters = keep.GetParameters();
            if (parameters.Length < 3 || parameters[1].ParameterType != typeof(ZDO) || parameters[1].Name != "z"
                || parameters[2].ParameterType != typeof(bool) || parameters[2].Name != "portal")
                return false;

            harmony.Patch(keep, prefix: new HarmonyMethod(typeof(RossPortalsMap), nameof(BeforeKeep)));
            return true;
        }

        private static bool BeforeKeep(ZDO z, bool portal)
        {
            // Non-portals, a missing ZDO, or no Ross Portals let Keep run unchanged. Otherwise a
            // missing flag counts as true, and false skips Keep.
            if (!portal || z == null || !Loaded) return true;
            return z.GetBool(ShowOnMapKey, true);
        }

        /// <summary>
        /// Hashed once with the game's stable hash, the form of key that ZDO lookups take.
        /// </summary>
        private static readonly int ShowOnMapKey = "RossPortals_ShowOnMap".GetStableHashCode();
    }
}
