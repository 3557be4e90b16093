// Stand-in for Elrivia UI's equipment screen beside the inventory: the character page (a doll of
// head, chest, cape and pack slots showing what the player wears), the skills page and the stats
// page, with a tab for each. A new one is built each time the inventory opens.
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Elrivia.UI
{
    public class Equipment
    {
        public static Equipment Current;
        private static readonly string[] Pages = { "page-char", "page-skills", "page-stats" };

        private readonly RectTransform _window, _doll;
        private int _page;
        private EqSlot[] _slots;
        private TMP_Text _name;
        private Image _tabChar, _tabSkills, _tabStats;

        public Equipment(Transform parent)
        {
            if (Current != null && Current._window != null) Object.Destroy(Current._window.gameObject);
            Current = this;
            _window = Root.Window("elrivia-equipment", parent);
            _window.anchoredPosition = new Vector2(-450f, 0f);
            _window.sizeDelta = new Vector2(300f, 400f);
            _tabChar = Tab("tab-char", 0f, 0);
            _tabSkills = Tab("tab-skills", 120f, 1);
            _tabStats = Tab("tab-stats", 240f, 2);
            foreach (string page in Pages) Gui.Rect(page, _window);
            _name = Gui.Text("name", _window.Find(Pages[0]), "Player", 18f);
            _doll = Gui.Rect("doll", _window.Find(Pages[0]));
            _slots = new[] { "Head", "Chest", "Cape", "Pack" }.Select((n, i) => new EqSlot(_doll, n, i)).ToArray();
        }

        private Image Tab(string name, float x, int page)
        {
            RectTransform tab = Gui.Rect(name, _window, typeof(Button));
            tab.anchorMin = tab.anchorMax = tab.pivot = new Vector2(0f, 1f);
            tab.anchoredPosition = new Vector2(x, 30f);
            tab.sizeDelta = new Vector2(110f, 28f);
            tab.GetComponent<Button>().AddListener(() => _page = page);
            return Gui.Rect("underline", tab, typeof(Image)).GetComponent<Image>();
        }

        // The open page; on the character page each slot shows what the player wears, and the cell
        // for the hovered item glows.
        public void Tick(Player player)
        {
            for (int i = 0; i < Pages.Length; i++) _window.Find(Pages[i]).gameObject.SetActive(i == _page);
            _doll.gameObject.SetActive(!Cfg.GearCollapsed.Value);
            if (_page == 0) foreach (EqSlot slot in _slots) slot.Tick(player);
            ItemDrop.ItemData hovered = InventoryGui.instance.m_playerGrid.m_hovered;
            string cell = hovered == null ? null : _slots.FirstOrDefault(s => s.Holds(hovered))?.Name;
            foreach (EqSlot slot in _slots) slot.Glow(false);
            if (cell != null && DollCell(cell) is RectTransform glowing) glowing.Find("glow").gameObject.SetActive(true);
        }

        public RectTransform DollCell(string name) => _doll.Find(name) as RectTransform;

        public class EqSlot
        {
            private readonly ItemDrop.ItemData.ItemType _type;

            public RectTransform Rect { get; }
            public string Name { get; }

            public EqSlot(Transform doll, string name, int index)
            {
                Name = name;
                _type = new[] { ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Chest,
                    ItemDrop.ItemData.ItemType.Shoulder, ItemDrop.ItemData.ItemType.Utility }[index];
                Rect = Gui.Rect(name, doll);
                Rect.anchoredPosition = new Vector2(index % 2 * 80f, -(index / 2) * 80f);
                Rect.sizeDelta = new Vector2(64f, 64f);
                Gui.Stretch(Gui.Rect("icon", Rect, typeof(Image)));
                Gui.Stretch(Gui.Rect("glow", Rect, typeof(Image))).gameObject.SetActive(false);
            }

            internal bool Holds(ItemDrop.ItemData item) => item.m_shared.m_itemType == _type;

            internal void Glow(bool on) => Rect.Find("glow").gameObject.SetActive(on);

            // Shows what the player wears here.
            public void Tick(Player player)
            {
                ItemDrop.ItemData worn = player.GetInventory().GetAllItems().FirstOrDefault(i => Holds(i) && player.IsItemEquiped(i));
                Image icon = Rect.Find("icon").GetComponent<Image>();
                icon.sprite = worn?.m_shared.m_icon;
                icon.gameObject.SetActive(worn != null);
            }
        }
    }
}
