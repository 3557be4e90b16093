/*
 * When the group pins option is off, the MapClusters Groupable check is forced to return false, so
 * markers are never clustered. When the option is on, the original check runs unchanged.
 */
using HarmonyLib;

namespace VelviTra;

/// <summary>Keeps each map note marker on its own when Elrivia's group pins option is off.</summary>
internal static class PinGrouping
{
    internal static bool Setup(Harmony harmony)
    {
        System.Type? type = AccessTools.TypeByName("Elrivia.UI.MapClusters");
        System.Reflection.MethodInfo? method = type != null ? AccessTools.Method(type, "Groupable") : null;
        if (method == null || method.ReturnType != typeof(bool))
        {
            return false;
        }

        harmony.Patch(method, prefix: new HarmonyMethod(typeof(PinGrouping), nameof(Prefix)));
        return true;
    }

    private static bool Prefix(ref bool __result)
    {
        if (VelviTraPlugin.GroupPins.Value)
        {
            return true;
        }
        // Returning false skips the original method, so callers receive the false set here.
        __result = false;
        return false;
    }
}
