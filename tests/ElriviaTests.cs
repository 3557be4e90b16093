/*
 * Checks the Elrivia UI through the VelviTra settings that act on it: opacity scaling of theme
 * colours, the toggle key, and a saved Enabled = false. Each test returns early when
 * Play.Elsewhere() is true, and colours are read straight off named scene Images.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ElriviaTests
{
    private static Image Part(string name) => GameObject.Find(name).GetComponent<Image>();

    [Fact]
    public void Opacity_scales_the_theme_from_its_own_values()
    {
        if (Play.Elsewhere()) return;
        // Opacity scales each theme alpha: 50 percent of CC (204) gives 66 (102), and 300 percent
        // of CC gives 612, held at FF. 50 percent of 33 (51) gives 25.5, shown as 1A (26).
        File.WriteAllLines(Path.Combine(Play.Config, "elrivia.theme.cfg"), ["glass = #1E2330CC", "raised = #2A3040CC", "glassLine = #FFFFFF33"]);
        Play.Start(["Elrivia"], "[Opacity] WindowOpacity = 50", "[Opacity] PanelOpacity = 300", "[Opacity] BorderOpacity = 50");
        Assert.Equal("#1E233066", Part("bars").color.ToString());
        Assert.Equal("#2A3040FF", Part("inner").color.ToString());
        Assert.Equal("#FFFFFF1A", Part("border").color.ToString());

        Play.Set("Opacity", "WindowOpacity", 100f);
        Assert.Equal("#1E2330CC", Part("bars").color.ToString());
        // Scaling must not rewrite the theme file; the original glass line is still there after
        // going back to 100.
        Assert.Contains("glass = #1E2330CC", File.ReadAllLines(Path.Combine(Play.Config, "elrivia.theme.cfg")));
        Assert.DoesNotContain("opacity can't", Play.Log);
    }

    [Fact]
    public void The_toggle_key_switches_Elrivia_off_and_on()
    {
        if (Play.Elsewhere()) return;
        Play.Start(["Elrivia"], "[0 - Elrivia] ToggleKey = F8", "[Opacity] WindowOpacity = 50");
        // F8 is pressed on one frame, and a second frame passes before the off state is checked.
        Host.Frame(KeyCode.F8);
        Host.Frame();
        Assert.Null(Play.Shown("Elrivia"));
        Assert.False(Chainloader.PluginInfos["elrivia.ui"].Instance.enabled);
        Assert.Equal("Elrivia UI off", Play.Messages.Last());
        Assert.Contains("Enabled = false", Play.SettingsFile);
        // While off, the inventory shows the game's Bkg and no elrivia-panel.
        InventoryGui.instance.Show(null);
        Host.Frame();
        Assert.Null(Play.Shown("elrivia-panel"));
        Assert.NotNull(Play.Shown("Bkg"));
        InventoryGui.instance.Hide();

        Host.Frame(KeyCode.F8);
        Assert.Equal("Elrivia UI on", Play.Messages.Last());
        // Switching back on reapplies the configured WindowOpacity of 50 at once.
        Assert.Equal("#1E233066", Part("bars").color.ToString());
        Play.PickUp("Wood");
        Host.Frame();
        // Assert.Single requires the deed message to appear exactly once after the off-and-on
        // cycle.
        Assert.Single(Play.Messages, "Deed earned: Found item_wood");
        InventoryGui.instance.Show(null);
        Host.Frame();
        Assert.NotNull(Play.Shown("elrivia-panel"));
        Assert.Null(Play.Shown("Bkg"));
        Assert.DoesNotContain("switched on and off", Play.Log);
    }

    [Fact]
    public void Elrivia_saved_off_is_off_from_the_start()
    {
        if (Play.Elsewhere()) return;
        Play.Start(["Elrivia"], "[0 - Elrivia] Enabled = false");
        Host.Frame();
        Assert.Null(Play.Shown("Elrivia"));
        Assert.Null(Play.Shown("elrivia-hud"));
        Assert.False(Chainloader.PluginInfos["elrivia.ui"].Instance.enabled);
    }
}
