/*
 * Checks Elrivia's map markers as VelviTra shapes them: grouping close pins, carrying pin kinds
 * through the cartography table, naming dungeons, and hiding RossPortals portals. Pins are added
 * straight to Minimap with a kind set through PinKinds, and the pin list is cleared in place
 * between steps. Markers reads each marker's text and, if the marker has a child, that child's
 * name.
 */
using System.Linq;
using Elrivia.UI;
using TMPro;
using UnityEngine;
using Xunit;

public class MapTests
{
    // What Elrivia's map shows: a marker per group of pins or mark, with the pin's icon kind.
    private static string[] Markers() => Play.Shown("elrivia-map").GetComponentsInChildren<TMP_Text>()
        .Select(t => t.text + (t.transform.childCount > 0 ? " " + t.transform.GetChild(0).name : "")).ToArray();

    /// <summary>
    /// Adds an Icon3 pin at ground height and records its kind, which the marker's child name
    /// reports as icon-N.
    /// </summary>
    private static Minimap.PinData Pin(float x, float z, string name, int kind = 0)
    {
        Minimap.PinData pin = Minimap.instance.AddPin(new Vector3(x, 0f, z), Minimap.PinType.Icon3, name, true);
        PinKinds.Set(pin, kind);
        return pin;
    }

    /// <summary>
    /// Clears the pin list in place without touching the table.
    /// </summary>
    private static void ForgetPins() => Minimap.instance.GetPins().Clear();

    [Fact]
    public void Close_pins_are_grouped_unless_GroupPins_is_off()
    {
        if (Play.Elsewhere()) return;
        Play.Start(["Elrivia"]);
        Pin(1000f, 1000f, "A");
        // A and B are 10 apart and are expected to merge into one "2 pins" marker, while C, 1000
        // away, stays separate.
        Pin(1010f, 1000f, "B");
        Pin(2000f, 1000f, "C");
        Host.Frame();
        Assert.Contains("2 pins", Markers());
        Assert.DoesNotContain("A icon-0", Markers());
        Play.Set("Map", "GroupPins", false);
        Host.Frame();
        Assert.Equal(new[] { "A icon-0", "B icon-0", "C icon-0" }, Markers().Where(m => m.Contains("icon")));
        Assert.DoesNotContain("GroupPins can't", Play.Log);
    }

    [Fact]
    public void Pin_icons_travel_through_the_cartography_table()
    {
        if (Play.Elsewhere()) return;
        Play.Start(["Elrivia"]);
        MapTable table = Object.FindObjectsOfType<MapTable>().Single();
        Pin(10.4f, 20.6f, "Ore", 1);
        Pin(-300f, 400f, "Skull", 2);
        table.OnWrite(null, Play.Me, null);
        ForgetPins();
        Pin(500f, -600f, "Camp", 4);
        // Camp is written with sharing on and Cave with it off, so only Camp's kind should come
        // back from the table.
        table.OnWrite(null, Play.Me, null);
        Play.Set("Map", "SharePinIcons", false);
        ForgetPins();
        Pin(900f, 900f, "Cave", 7);
        table.OnWrite(null, Play.Me, null);
        Play.Set("Map", "SharePinIcons", true);

        ForgetPins();
        // Mine sits where Skull was written; after the read Mine keeps kind 5, Skull does not
        // appear, and Cave returns as icon-0.
        Pin(-300f, 400f, "Mine", 5);
        table.OnRead(null, Play.Me, null, true);
        Host.Frame();
        Assert.Equal(new[] { "Camp icon-4", "Cave icon-0", "Mine icon-5", "Ore icon-1" }, Markers().Where(m => m.Contains("icon")).OrderBy(m => m));

        Play.Set("Map", "SharePinIcons", false);
        ForgetPins();
        // Read with sharing off, every marker from the table shows the plain icon-0.
        table.OnRead(null, Play.Me, null, true);
        Host.Frame();
        Assert.All(Markers().Where(m => m.Contains("icon")), m => Assert.EndsWith("icon-0", m));
        Assert.DoesNotContain("cartography table", Play.Log);
    }

    [Fact]
    public void The_scout_names_unnamed_dungeons()
    {
        if (Play.Elsewhere()) return;
        Play.Start(["Elrivia"]);
        // Moving the player a frame at a time across four spots is expected to add these markers,
        // the last with empty text and kind 1.
        foreach (float x in new[] { 100f, 400f, 500f, 600f }) { Play.Me.transform.position = new Vector3(x, 0f, 0f); Host.Frame(); }
        Assert.Equal(new[] { "Burial Chambers icon-2", "Dungeon icon-2", "Frost Hollow icon-2", " icon-1" }, Markers().Where(m => m.Contains("icon")));

        // The value mixes valid pairs with entries lacking a name, a key or an equals sign; only
        // the markers added after the first four are compared.
        Play.Set("Map", "DungeonNames", "crypt=Tomb,Crypt4=Deep Tomb,broken,=x,Crypt2=");
        foreach (float x in new[] { 200f, 300f }) { Play.Me.transform.position = new Vector3(x, 0f, 0f); Host.Frame(); }
        Assert.Equal(new[] { "Tomb icon-2", "Deep Tomb icon-2" }, Markers().Where(m => m.Contains("icon")).Skip(4));
        Assert.DoesNotContain("dungeon pins can't", Play.Log);
    }

    [Fact]
    public void Portals_hidden_in_RossPortals_leave_the_map()
    {
        if (Play.Elsewhere()) return;
        Play.Start(["Elrivia", "RossPortals"]);
        // Index 1 picks the second portal found; with RossPortals loaded its marker, Mine, leaves
        // the map.
        RossPortals.RossPortalsPlugin.HideFromMap(Object.FindObjectsOfType<TeleportWorld>()[1]);
        Host.Frame();
        Assert.Equal(new[] { "Home", "Bed" }, Markers());
        Assert.DoesNotContain("RossPortals may still show", Play.Log);
    }

    [Fact]
    public void Without_RossPortals_every_portal_stays()
    {
        if (Play.Elsewhere()) return;
        Play.Start(["Elrivia"]);
        // With RossPortals not among the started plugins, the same call leaves all three markers.
        RossPortals.RossPortalsPlugin.HideFromMap(Object.FindObjectsOfType<TeleportWorld>()[1]);
        Host.Frame();
        Assert.Equal(new[] { "Home", "Mine", "Bed" }, Markers());
    }
}
