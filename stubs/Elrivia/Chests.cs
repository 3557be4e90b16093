// Stand-in for Elrivia UI's inventory screen and chests: its framed inventory with action buttons
// and tabs, the peek at a chest the player looks at, the panel of an open chest, putting stacks into
// chests, smelters set to Auto, and its console window.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Elrivia.UI
{
    public static class InventoryStyle
    {
        private const float ButtonGap = 10f;
        public static RectTransform _frame;
        public static Component _gearTab;
        public static readonly List<(RectTransform Button, string Label)> _acts = new();

        public static void Apply()
        {
            InventoryGui gui = InventoryGui.instance;
            if (_frame == null)
            {
                _acts.Clear();
                _frame = Gui.Stretch(Gui.Rect("elrivia-inventory", gui.m_player));
                RectTransform panel = Root.Window("elrivia-panel", _frame);
                panel.anchorMin = new Vector2(0f, 1f);
                panel.anchorMax = panel.pivot = Vector2.one;
                Fit();
                Action(ButtonGap, -30f, "Sort", () => { });
                Action(ButtonGap, -30f, "To chests", () => Tell(InvActions.ToChests()));
                Action(ButtonGap, -30f, "Stack", () => { });
                Tab(gui.m_root, "Auto-tab", "Automation", 300f);
                _gearTab = Tab(_frame, "Gear-tab", "Gear", 400f);
                _gearTab.GetComponent<Button>().AddListener(() => Cfg.GearCollapsed.Value = !Cfg.GearCollapsed.Value);
                LayNarrow();
            }
            gui.m_player.Find("Bkg").gameObject.SetActive(false);
            new Equipment(_frame);
        }

        // The window's border around every row of the player's grid.
        internal static void Fit()
        {
            if (_frame != null && Player.m_localPlayer != null)
                ((RectTransform)_frame.Find("elrivia-panel")).sizeDelta = new Vector2(0f, 40f + 70f * Player.m_localPlayer.GetInventory().GetHeight());
        }

        // The action buttons side by side from the left.
        public static void LayNarrow()
        {
            float x = ButtonGap;
            foreach (var (button, _) in _acts)
            {
                button.anchoredPosition = new Vector2(x, button.anchoredPosition.y);
                x += button.sizeDelta.x + ButtonGap;
            }
        }

        public static RectTransform Action(float x, float y, string label, System.Action click)
        {
            RectTransform button = Gui.Rect("act", _frame, typeof(Button));
            button.anchorMin = button.anchorMax = button.pivot = new Vector2(0f, 1f);
            button.anchoredPosition = new Vector2(x, y);
            button.sizeDelta = new Vector2(20f + 8f * label.Length, 26f);
            button.GetComponent<Button>().AddListener(click);
            Gui.Text("label", button, label, 14f);
            _acts.Add((button, label));
            return button;
        }

        private static RectTransform Tab(Transform parent, string name, string label, float x)
        {
            RectTransform tab = Gui.Rect(name, parent, typeof(Button));
            tab.anchoredPosition = new Vector2(x, 300f);
            Gui.Text("label", tab, label, 14f);
            return tab;
        }

        internal static void Tell(int stacks) => MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, $"Put {stacks} stacks into chests");

        public static void Remove()
        {
            if (_frame != null) Object.Destroy(_frame.gameObject);
            _frame = null;
            InventoryGui gui = InventoryGui.instance;
            if (gui == null) return;
            gui.m_player.Find("Bkg").gameObject.SetActive(true);
            if (gui.m_root.Find("Auto-tab") is Transform tab) Object.Destroy(tab.gameObject);
        }
    }

    public static class InvActions
    {
        private const float Range = 20f;

        // Each carried stack goes into a nearby chest that already holds that item.
        public static int ToChests()
        {
            Player player = Player.m_localPlayer;
            Container[] chests = Object.FindObjectsOfType<Container>()
                .Where(c => Vector3.Distance(c.transform.position, player.transform.position) < Range).ToArray();
            int moved = 0;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().ToList())
            {
                Container chest = chests.FirstOrDefault(c => c.GetInventory().HaveItem(item.m_shared.m_name));
                if (player.IsItemEquiped(item) || chest == null || !chest.GetInventory().AddItem(item)) continue;
                player.GetInventory().RemoveItem(item);
                moved++;
            }
            return moved;
        }
    }

    // The peek at the chest the player looks at.
    public static class ChestPeek
    {
        public static RectTransform _root;
        public static bool Showing;
        private static Container _shown;

        public static void Tick()
        {
            Player player = Player.m_localPlayer;
            Container chest = player != null && player.m_hovering != null ? player.m_hovering.GetComponent<Container>() : null;
            if (chest == null) { if (Showing) Destroy(); return; }
            if (Showing && chest == _shown) return;
            Destroy();
            _shown = chest;
            Showing = true;
            _root = Root.Window("elrivia-peek", Root.Canvas);
            Fill(chest, 0f, true, chest.CheckAccess(player.GetPlayerID()));
        }

        public static void Fill(Container chest, float x, bool contents, bool access)
        {
            Inventory inventory = chest.GetInventory();
            Gui.Text("Used", _root, inventory.GetAllItems().Count + " / " + inventory.GetWidth() * inventory.GetHeight());
            if (contents)
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                    Gui.Text("Item", _root, Localization.instance.Localize(item.m_shared.m_name) + " x" + item.m_stack);
            Gui.Rect("Dot", _root, typeof(Image));
            Gui.Text("Craft", _root, "Used for crafting");
            Gui.Text("Action", _root, access ? "[E] Open" : "[E] Open (needs access)");
        }

        public static void Destroy()
        {
            if (_root != null) Object.DestroyImmediate(_root.gameObject);
            _root = null;
            _shown = null;
            Showing = false;
        }
    }

    // Elrivia's panel beside an open chest, with its crafting switch.
    public static class ChestPanel
    {
        private static RectTransform _panel;
        public static Image _craftSw, _craftLine, _craftKnob;
        public static TMP_Text _craftText;

        public static void Tick()
        {
            bool open = InventoryGui.IsVisible() && InventoryGui.instance.m_currentContainer != null;
            if (!open && _panel != null) Object.DestroyImmediate(_panel.gameObject);
            if (!open || _panel != null) return;
            _panel = Root.Window("elrivia-chest", Root.Canvas);
            _craftSw = Gui.Rect("craft-switch", _panel, typeof(Image)).GetComponent<Image>();
            _craftLine = Gui.Rect("craft-line", _panel, typeof(Image)).GetComponent<Image>();
            _craftKnob = Gui.Rect("craft-knob", _panel, typeof(Image)).GetComponent<Image>();
            _craftText = Gui.Text("craft-text", _panel, "Craft from this chest");
        }
    }

    // Smelters set to Auto take ore and fuel from nearby chests.
    public static class Smelters
    {
        private const float Range = 10f;
        private static readonly HashSet<Smelter> auto = new();

        public static void Tick()
        {
            foreach (Smelter smelter in auto.Where(s => s != null))
                foreach (Container chest in Object.FindObjectsOfType<Container>())
                {
                    if (Vector3.Distance(chest.transform.position, smelter.transform.position) >= Range) continue;
                    smelter.m_ore += Take(chest, smelter.m_oreItem, smelter.m_maxOre - smelter.m_ore);
                    smelter.m_fuel += Take(chest, smelter.m_fuelItem, smelter.m_maxFuel - smelter.m_fuel);
                }
        }

        private static int Take(Container chest, string item, int room)
        {
            int taken = 0;
            foreach (ItemDrop.ItemData stack in chest.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == item).ToList())
            {
                int n = Mathf.Min(room - taken, stack.m_stack);
                taken += n;
                if ((stack.m_stack -= n) <= 0) chest.GetInventory().RemoveItem(stack);
            }
            return taken;
        }

        // Alt-use switches Auto.
        public static bool Interact(Smelter smelter, Humanoid user)
        {
            if (!auto.Remove(smelter)) auto.Add(smelter);
            return true;
        }

        public static string AutoLine(Smelter smelter) => "[Alt+E] Auto: " + (auto.Contains(smelter) ? "on" : "off");

        internal static bool BeforeInteract(Smelter __instance, Humanoid user, bool alt, ref bool __result)
        {
            if (!alt) return true;
            __result = Interact(__instance, user);
            return false;
        }
    }

    public static class Windows
    {
        // Elrivia's look for the console window, with its "Console" label.
        public static void ConsoleWindow(Transform window, ThemeData theme)
        {
            if (window.Find("elrivia-tab") == null) Gui.Text("elrivia-tab", window, "Console", 16f);
        }

        internal static void AfterSetVisible(Console __instance, bool visible)
        {
            if (visible) ConsoleWindow(__instance.m_chatWindow, Plugin.Instance._theme.D);
        }
    }
}
