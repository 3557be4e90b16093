// Stand-ins for the mods VelviTra only looks for by GUID: each is a plugin and little more.
using BepInEx;

namespace AzuCraftyBoxes
{
    [BepInPlugin("Azumatt.AzuCraftyBoxes", "AzuCraftyBoxes", "1.0.0")]
    public class AzuCraftyBoxesPlugin : BaseUnityPlugin { }
}

namespace DvergerAutomation
{
    [BepInPlugin("MidngightsFX.DvergerAutomation", "Dvergr Automation", "1.0.0")]
    public class DvergerAutomationPlugin : BaseUnityPlugin { }
}

namespace RossPortals
{
    // Also what its portal menu does to hide a portal from the map.
    [BepInPlugin("com.rossdwest.rossportals", "RossPortals", "1.0.0")]
    public class RossPortalsPlugin : BaseUnityPlugin
    {
        public static void HideFromMap(TeleportWorld portal) =>
            portal.GetComponent<ZNetView>().GetZDO().Set("RossPortals_ShowOnMap".GetStableHashCode(), false);
    }
}
