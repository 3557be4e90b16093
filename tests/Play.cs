// Runs each test in a process of its own, as a game with its own set of mods, and gives the test
// what a player does: start the game, change a setting, run frames.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

public static class Play
{
    private static bool child;

    // In the test runner: runs the calling test again in a new process and fails with its output
    // when it fails; true there. In that process: false, so the test goes on.
    public static bool Elsewhere()
    {
        if (child) return false;
        MethodBase test = new StackFrame(1).GetMethod();
        var run = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in new[] { typeof(Play).Assembly.Location, test.DeclaringType.FullName, test.Name }) run.ArgumentList.Add(arg);
        using Process process = Process.Start(run);
        string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, output);
        return true;
    }

    public static int Main(string[] args)
    {
        child = true;
        Type type = typeof(Play).Assembly.GetType(args[0]);
        try
        {
            type.GetMethod(args[1]).Invoke(Activator.CreateInstance(type), null);
            return 0;
        }
        catch (TargetInvocationException e)
        {
            System.Console.WriteLine(e.InnerException);
            System.Console.WriteLine(string.Join("\n", ManualLogSource.Written));
            return 1;
        }
    }

    // Starts the game with VelviTra and these mods, each "[Section] key = value" of settings saved
    // in VelviTra's settings file beforehand.
    public static void Start(string[] mods, params string[] settings)
    {
        File.WriteAllLines(Path.Combine(Config, VelviTra.VelviTraPlugin.Guid + ".cfg"),
            settings.SelectMany(s => new[] { s.Substring(0, s.IndexOf(']') + 1), s.Substring(s.IndexOf(']') + 1) }));
        Example.Start(Path.GetDirectoryName(Config), mods);
        Host.Frame();
    }

    // The BepInEx config folder of this game, there before it starts.
    public static readonly string Config =
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "velvitra-tests", Guid.NewGuid().ToString("N"), "config")).FullName;

    public static string SettingsFile => File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, VelviTra.VelviTraPlugin.Guid + ".cfg"));

    public static string Log => string.Join("\n", ManualLogSource.Written);

    // As a player changes it in a settings manager while playing.
    public static void Set(string section, string key, object value) =>
        Chainloader.PluginInfos[VelviTra.VelviTraPlugin.Guid].Instance.Config[section, key].BoxedValue = value;

    public static string[] Messages => MessageHud.instance.m_messageList.GetComponentsInChildren<TMPro.TMP_Text>().Select(t => t.text).ToArray();

    public static RectTransform Shown(string name) => GameObject.Find(name)?.transform as RectTransform;

    public static Player Me => Player.m_localPlayer;

    public static void PickUp(params string[] items)
    {
        foreach (string item in items) Me.GetInventory().AddItem(ObjectDB.Item(item));
    }

    public static void Eat(params string[] items)
    {
        foreach (string item in items) Me.EatFood(Me.GetInventory().GetAllItems().First(i => i.m_shared.m_name == "$item_" + item.ToLowerInvariant()));
    }
}
