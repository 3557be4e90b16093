/*
 * Checks how the VelviTra plugin registers with the ConditionalConfigSync library, and which
 * server-pushed values reach the plugin's live config entries. Another test checks that without
 * the library no assembly named Mods loads. Each test returns early, asserting nothing, when
 * Play.Elsewhere() is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ConditionalConfigSync;
using Xunit;

public class ConfigSyncTests
{
    /// <summary>
    /// Reads the current boxed value of a VelviTra config entry by section and key, so assertions
    /// see what a server push left in place.
    /// </summary>
    private static object Setting(string section, string key) =>
        BepInEx.Bootstrap.Chainloader.PluginInfos[VelviTra.VelviTraPlugin.Guid].Instance.Config[section, key].BoxedValue;

    [Fact]
    public void A_locked_server_sets_the_shared_settings_only()
    {
        if (Play.Elsewhere()) return;
        Play.Start(["ConditionalConfigSync"]);
        ConfigSync sync = Assert.Single(ConfigSync.All);
        Assert.Equal(("VelviTra", "1.1.10", "1.1.10"), (sync.DisplayName, sync.CurrentVersion, sync.MinimumRequiredVersion));
        Assert.Equal("Lock Configuration", sync.LockingEntry.Key);
        Assert.Equal(new[] { "Automation", "DungeonNames", "ElriviaCraftFromChests", "HideUnopenedContents", "SharePinIcons", "ToChestsButton" },
            sync.Entries.Where(e => e.Value == ConfigSyncMode.SyncAlways).Select(e => e.Key.Key).OrderBy(k => k));

        // WindowOpacity is not among the SyncAlways keys, so the locked receive below is expected
        // to apply DungeonNames only and leave opacity at 100.
        var server = new Dictionary<(string, string), object> { [("Map", "DungeonNames")] = "Crypt=Tomb", [("Opacity", "WindowOpacity")] = 50f };
        sync.ReceiveFromServer(server);
        Assert.Equal("Crypt=Tomb", Setting("Map", "DungeonNames"));
        Assert.Equal(100f, Setting("Opacity", "WindowOpacity"));

        // With the lock entry off, a second push carrying a new value is expected to change
        // nothing, so DungeonNames keeps the earlier Crypt=Tomb.
        Play.Set("General", "Lock Configuration", false);
        server[("Map", "DungeonNames")] = "Crypt=Vault";
        sync.ReceiveFromServer(server);
        Assert.Equal("Crypt=Tomb", Setting("Map", "DungeonNames"));
    }

    [Fact]
    public void Without_the_library_its_assembly_is_never_loaded()
    {
        if (Play.Elsewhere()) return;
        Play.Start([]);
        Assert.DoesNotContain(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == "Mods");
        // Only the first comma-separated entry of the default value is checked.
        Assert.Equal("Crypt=Burial Chambers", ((string)Setting("Map", "DungeonNames")).Split(',')[0]);
    }
}
