// Stand-in for Elrivia UI's item tooltip: the hovered item (an inventory slot, or a game tooltip
// that For gave an item) shown beside the pointer, with its key hints below it.
using System;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Elrivia.UI
{
    public static class ItemTip
    {
        private static RectTransform _root, _card, _keys;
        private static TMP_Text _name, _stats;
        private static ItemDrop.ItemData _item;
        private static readonly ConditionalWeakTable<UITooltip, Func<ItemDrop.ItemData>> sources = new();

        internal static void Build()
        {
            _root = Gui.Rect("elrivia-tooltip", Root.Canvas, typeof(CanvasGroup));
            _root.anchorMin = _root.anchorMax = Vector2.zero;
            _root.pivot = new Vector2(0f, 1f);
            _root.sizeDelta = new Vector2(300f, 260f);
            _card = Root.Window("card", _root);
            _card.anchorMin = _card.anchorMax = _card.pivot = new Vector2(0f, 1f);
            _card.anchoredPosition = Vector2.zero;
            _card.sizeDelta = new Vector2(300f, 200f);
            _name = Gui.Text("Name", _card, "", 20f);
            _stats = Gui.Text("Stats", _card, "", 16f);
            _keys = Gui.Rect("keys", _root);
            _root.gameObject.SetActive(false);
        }

        public static void Tick()
        {
            if (_root == null) return;
            ItemDrop.ItemData item = InventoryGui.IsVisible() ? InventoryGui.instance.m_playerGrid.m_hovered : null;
            if (item == null && UITooltip.m_current != null && sources.TryGetValue(UITooltip.m_current, out var source)) item = source();
            _item = item;
            if (_root.gameObject.activeSelf != (item != null)) _root.gameObject.SetActive(item != null);
            if (item == null) return;
            _name.text = Localization.instance.Localize(item.m_shared.m_name);
            _stats.text = Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, Game.m_worldLevel)) + "\nStack: " + item.m_stack;
            Keys();
            _root.position = Input.mousePosition + new Vector3(16f, -16f);
        }

        // The keys that act on the hovered item.
        public static void Keys()
        {
            RectTransform row = _keys;
            int count = 0;
            foreach (Transform old in row) Object.DestroyImmediate(old.gameObject);
            Hint("Use", new[] { "E" });
            Hint("Drop", new[] { "Ctrl", "LMB" });

            void Hint(string label, string[] keys)
            {
                Gui.Text("hint", row, label + ": " + string.Join(" + ", keys), 14f).rectTransform.anchoredPosition = new Vector2(0f, -20f * count++);
            }
        }

        // The game tooltip shows this item in Elrivia's tooltip in place of its plain text.
        public static void For(UITooltip tooltip, Func<ItemDrop.ItemData> item, int quality, bool crafting, bool compare, string extra)
        {
            sources.AddOrUpdate(tooltip, item);
            tooltip.m_text = "";
        }
    }
}
