// The host's part and no more: BepInEx's loader starts VelviTra and the mods named on the command
// line (by GUID or name; "none" for no other mod, nothing for Elrivia UI), the game starts, a few
// frames run, and the BepInEx log is printed.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

public static class Example
{
    // GUID, name, plugin type of each mod that can be installed beside VelviTra.
    private static readonly (string Guid, string Name, string Type)[] Mods =
    {
        ("elrivia.ui", "Elrivia", "Elrivia.UI.Plugin, Elrivia"),
        ("_shudnal.ConditionalConfigSync", "ConditionalConfigSync", "ConditionalConfigSync.ConditionalConfigSyncPlugin, Mods"),
        ("Azumatt.AzuCraftyBoxes", "AzuCraftyBoxes", "AzuCraftyBoxes.AzuCraftyBoxesPlugin, Mods"),
        ("MidngightsFX.DvergerAutomation", "DvergrAutomation", "DvergerAutomation.DvergerAutomationPlugin, Mods"),
        ("com.rossdwest.rossportals", "RossPortals", "RossPortals.RossPortalsPlugin, Mods"),
    };

    // Loads VelviTra and the mods into a BepInEx folder at root, then starts the game.
    public static void Start(string root, params string[] mods)
    {
        Paths.BepInExRootPath = root;
        Chainloader.Start(new[] { typeof(VelviTra.VelviTraPlugin) }.Concat(mods.Select(m =>
            Type.GetType(Mods.Single(x => string.Equals(x.Guid, m, StringComparison.OrdinalIgnoreCase)
                || string.Equals(x.Name, m, StringComparison.OrdinalIgnoreCase)).Type, true))));
        new GameObject("_GameMain").AddComponent<Game>();
    }

    public static void Main(string[] args)
    {
        string root = Path.Combine(Path.GetTempPath(), "velvitra-example", "BepInEx");
        if (File.Exists(Path.Combine(root, "LogOutput.log"))) File.Delete(Path.Combine(root, "LogOutput.log"));
        Start(root, args.Length == 0 ? new[] { "elrivia.ui" } : args.Where(a => a != "none").ToArray());
        Host.Frames(5);
        Application.Quit();
        foreach (string line in ManualLogSource.Written) System.Console.WriteLine(line);
        System.Console.WriteLine("Settings: " + Path.Combine(Paths.ConfigPath, VelviTra.VelviTraPlugin.Guid + ".cfg"));
    }
}
