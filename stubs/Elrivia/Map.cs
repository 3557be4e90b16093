// Stand-in for Elrivia UI's map: its pin groups, pin icon kinds, the scout that pins what it finds,
// and the marks (portals, beds) it lists; its map window shows them all.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Elrivia.UI
{
    public static class MapClusters
    {
        private const float Radius = 64f;

        public static bool Groupable(Minimap.PinData a, Minimap.PinData b) => Vector3.Distance(a.m_pos, b.m_pos) < Radius;

        // A pin joins the first group whose first pin it can be grouped with.
        public static List<List<Minimap.PinData>> Group(IEnumerable<Minimap.PinData> pins)
        {
            var groups = new List<List<Minimap.PinData>>();
            foreach (Minimap.PinData pin in pins)
            {
                List<Minimap.PinData> group = groups.FirstOrDefault(g => Groupable(g[0], pin));
                if (group != null) group.Add(pin);
                else groups.Add(new List<Minimap.PinData> { pin });
            }
            return groups;
        }
    }

    // Elrivia's icon kind of a pin: 0 none, 1 ore, 2 dungeon, and the icons a player picks.
    public static class PinKinds
    {
        private static readonly ConditionalWeakTable<Minimap.PinData, object> kinds = new();

        public static int Of(Minimap.PinData pin) => kinds.TryGetValue(pin, out object kind) ? (int)kind : 0;

        public static void Set(Minimap.PinData pin, int kind) => kinds.AddOrUpdate(pin, kind);
    }

    // Pins the places near the player once each.
    public static class OreScout
    {
        private const float Range = 50f;
        private static readonly HashSet<Location> scouted = new();

        public static void Tick(Player player)
        {
            if (player == null || Minimap.instance == null) return;
            foreach (Location location in Location.GetAll())
            {
                Vector3 at = location.transform.position;
                if (Vector3.Distance(at, player.transform.position) < Range && scouted.Add(location))
                    Add(at, location.m_pinName, location.m_pinKind, at.x, at.z);
            }
        }

        public static void Add(Vector3 at, string name, int kind, float x, float y)
        {
            if (kind == 2 && string.IsNullOrWhiteSpace(name)) name = "Dungeon";
            PinKinds.Set(Minimap.instance.AddPin(at, Minimap.PinType.Icon3, name, true), kind);
        }
    }

    // The marks on the map: portals by their tag, and beds.
    public static class MapMarks
    {
        public static List<string> List()
        {
            var marks = new List<string>();
            foreach (ZNetView view in Object.FindObjectsOfType<ZNetView>())
            {
                bool portal = view.GetComponent<TeleportWorld>() != null;
                if (portal || view.GetComponent<Bed>() != null) Keep(marks, view.GetZDO(), portal);
            }
            return marks;
        }

        public static void Keep(List<string> list, ZDO z, bool portal) => list.Add(z.GetString("tag", portal ? "Portal" : "Bed"));
    }

    // Elrivia's map window: a marker per group of pins (its icon kind beside it) and per mark.
    public class MapView
    {
        private readonly RectTransform _root;

        public MapView() => _root = Root.Window("elrivia-map", Root.Canvas);

        public void Tick()
        {
            if (Minimap.instance == null) return;
            foreach (Transform marker in _root) if (marker.name == "marker") Object.DestroyImmediate(marker.gameObject);
            foreach (List<Minimap.PinData> group in MapClusters.Group(Minimap.instance.GetPins()))
            {
                TMP_Text marker = Gui.Text("marker", _root, group.Count > 1 ? group.Count + " pins" : group[0].m_name);
                if (group.Count == 1) Gui.Rect("icon-" + PinKinds.Of(group[0]), marker.transform);
            }
            foreach (string mark in MapMarks.List()) Gui.Text("marker", _root, mark);
        }
    }
}
