// Stand-ins for the mods VelviTra only looks for by GUID: each is a plugin and nothing more.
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
    [BepInPlugin("com.rossdwest.rossportals", "RossPortals", "1.0.0")]
    public class RossPortalsPlugin : BaseUnityPlugin { }
}
