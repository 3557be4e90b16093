// Stand-in for Elrivia UI's crafting window: the recipe list and the card of the selected recipe,
// with its stats, description and requirement chips.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Elrivia.UI
{
    // Built by Elrivia's Start; refreshed through its patch on the game's UpdateRecipe.
    public class CraftView
    {
        public static CraftView Current;
        private readonly RectTransform _window;
        private readonly RecipeView _list;
        private readonly DetailCard _card;
        private string _listed, _built;

        public CraftView()
        {
            _window = Root.Window("elrivia-crafting", Root.Canvas);
            _window.anchoredPosition = new Vector2(-500f, 0f);
            _window.sizeDelta = new Vector2(640f, 600f);
            _list = new RecipeView(_window);
            _card = new DetailCard(_window);
            Current = this;
        }

        public static void AfterUpdateRecipe(InventoryGui __instance) => Current?.Refresh(__instance);

        private void Refresh(InventoryGui gui)
        {
            string listed = gui.InUpradeTab() + string.Concat(gui.m_availableRecipes.Select(r => r.m_item.name));
            if (listed != _listed) { _listed = listed; _list.Refresh(gui.m_availableRecipes); }

            Recipe recipe = gui.GetSelectedRecipe();
            ItemDrop.ItemData item = gui.GetSelectedItem();
            _card.Show(recipe != null);
            if (recipe == null) { _built = null; return; }
            string built = listed + recipe.m_item.name + item?.m_quality;
            if (built == _built) { _card.Reqs(); return; }
            _built = built;
            int quality = item != null ? item.m_quality + 1 : 1;
            string tooltip = Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(item ?? recipe.m_item.m_itemData, quality, true, Game.m_worldLevel));
            _card.Build(recipe, item, tooltip);
        }

        public void Tick()
        {
            if (_window.gameObject.activeSelf != InventoryGui.IsVisible()) _window.gameObject.SetActive(InventoryGui.IsVisible());
        }
    }

    public class RecipeView
    {
        private readonly RectTransform _content;

        public RecipeView(Transform parent)
        {
            _content = Gui.Rect("recipes", parent);
            _content.anchorMin = _content.anchorMax = _content.pivot = new Vector2(0f, 1f);
            _content.anchoredPosition = new Vector2(10f, -10f);
            _content.sizeDelta = new Vector2(200f, 580f);
        }

        public void Refresh(List<Recipe> recipes)
        {
            foreach (Transform row in _content) Object.DestroyImmediate(row.gameObject);
            Section("Crafting", recipes);
        }

        public void Section(string title, List<Recipe> recipes)
        {
            float y = -_content.childCount * 28f;
            Gui.Text("Header", _content, title, 18f).rectTransform.anchoredPosition = new Vector2(0f, y);
            foreach (Recipe recipe in recipes)
            {
                RectTransform row = Gui.Rect("Row", _content);
                row.anchorMin = row.anchorMax = row.pivot = new Vector2(0f, 1f);
                row.anchoredPosition = new Vector2(0f, y -= 28f);
                row.sizeDelta = new Vector2(200f, 26f);
                TMP_Text name = Gui.Text("Name", row, Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name), 18f);
                name.rectTransform.sizeDelta = new Vector2(160f, 24f);
                name.textWrappingMode = TextWrappingModes.NoWrap;
                name.overflowMode = TextOverflowModes.Ellipsis;
            }
        }
    }

    // The selected recipe's card: name, type, description and stats from the top, the requirement
    // chips and their label from the bottom.
    public class DetailCard
    {
        private const float ChipWidth = 175f, ChipHeight = 45f, ColumnStep = 183f, RowStep = 51f;

        private readonly RectTransform _root;
        private RectTransform _reqs, _view;
        private TMP_Text _reqLabel;
        private Recipe _recipe;

        public DetailCard(Transform parent)
        {
            _root = Gui.Rect("card", parent);
            _root.anchorMin = _root.anchorMax = _root.pivot = new Vector2(0f, 1f);
            _root.anchoredPosition = new Vector2(230f, -10f);
            _root.sizeDelta = new Vector2(400f, 560f);
            Root.Paint(_root, d => d.raised);
        }

        internal void Show(bool show)
        {
            if (_root.gameObject.activeSelf != show) _root.gameObject.SetActive(show);
        }

        public Recipe Selected() => InventoryGui.instance.GetSelectedRecipe();
        public ItemDrop.ItemData SelectedItem() => InventoryGui.instance.GetSelectedItem();

        public void Build(Recipe recipe, ItemDrop.ItemData item, string tooltip)
        {
            _recipe = recipe;
            foreach (Transform child in _root) Object.DestroyImmediate(child.gameObject);
            _root.sizeDelta = new Vector2(400f, 560f);
            ItemDrop.ItemData.SharedData shared = recipe.m_item.m_itemData.m_shared;
            Top(Text("Name", Localization.instance.Localize(shared.m_name), 20f, 1, TextOverflowModes.Ellipsis), 16f, -16f, 300f, 28f);
            Top(Gui.Rect("Fav", _root, typeof(Image)), 352f, -16f, 32f, 32f);
            Top(Text("Type", shared.m_itemType.ToString(), 16f, 1, TextOverflowModes.Ellipsis), 16f, -52f, 368f, 20f);
            Top(Text("Desc", Localization.instance.Localize(shared.m_description), 16f, 2, TextOverflowModes.Ellipsis), 16f, -76f, 368f, 40f);
            float y = -124f;
            foreach (string line in tooltip.Split('\n'))
                Top(Text("Stat", line, 16f, 1, TextOverflowModes.Overflow), 16f, y -= 22f, 368f, 20f);
            _view = Gui.Stretch(Gui.Rect("View", _root));
            _view.offsetMin = new Vector2(0f, 171f);
            _reqLabel = Text("Requires", "Requires", 16f, 1, TextOverflowModes.Overflow);
            Bottom(_reqLabel.rectTransform, 14f, 151f, 200f, 20f);
            _reqs = Bottom(Gui.Rect("Reqs", _root), 14f, 100f, 366f, ChipHeight);
            Reqs();
        }

        // A chip per ingredient with what the player has of what it needs.
        public void Reqs()
        {
            foreach (Transform chip in _reqs) if (chip.name == "Req") Object.DestroyImmediate(chip.gameObject);
            Piece.Requirement[] resources = _recipe.m_resources;
            for (int i = 0; i < resources.Length; i++)
            {
                RectTransform chip = Gui.Rect("Req", _reqs);
                chip.SetSiblingIndex(i);
                Top(chip, i % 2 * ColumnStep, -(i / 2) * RowStep, ChipWidth, ChipHeight);
                Gui.Rect("I", chip, typeof(Image)).GetComponent<Image>().sprite = resources[i].m_resItem.m_itemData.m_shared.m_icon;
                Gui.Text("N", chip, Localization.instance.Localize(resources[i].m_resItem.m_itemData.m_shared.m_name), 14f);
                int have = Stock.Count(resources[i].m_resItem.m_itemData.m_shared.m_name);
                Gui.Text("H", chip, have + "/" + resources[i].m_amount, 14f);
                Gui.Rect("Icon-check", chip).gameObject.SetActive(have >= resources[i].m_amount);
            }
            bool twoRows = resources.Length > 2;
            _reqs.sizeDelta = new Vector2(_reqs.sizeDelta.x, twoRows ? 96f : ChipHeight);
            _reqLabel.rectTransform.anchoredPosition = new Vector2(14f, twoRows ? 202f : 151f);
        }

        private TMP_Text Text(string name, string text, float size, int lines, TextOverflowModes overflow)
        {
            TMP_Text t = Gui.Text(name, _root, text, size);
            t.maxVisibleLines = lines;
            t.overflowMode = overflow;
            t.textWrappingMode = lines > 1 ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            return t;
        }

        private static RectTransform Top(Component c, float x, float y, float w, float h) => Place(c, new Vector2(0f, 1f), x, y, w, h);
        private static RectTransform Bottom(Component c, float x, float y, float w, float h) => Place(c, Vector2.zero, x, y, w, h);

        private static RectTransform Place(Component c, Vector2 corner, float x, float y, float w, float h)
        {
            var rect = (RectTransform)c.transform;
            rect.anchorMin = rect.anchorMax = rect.pivot = corner;
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(w, h);
            return rect;
        }
    }

    // What Elrivia counts for a recipe: what the player carries, and what nearby chests hold.
    public static class Stock
    {
        private const float Range = 20f;

        public static bool On => Plugin.Instance != null && Plugin.Instance.CraftFromChests.Value;

        public static int Count(string item)
        {
            int count = Player.m_localPlayer.GetInventory().CountItems(item);
            if (!On) return count;
            foreach (Container chest in Object.FindObjectsOfType<Container>())
                if (Vector3.Distance(chest.transform.position, Player.m_localPlayer.transform.position) < Range)
                    count += chest.GetInventory().CountItems(item);
            return count;
        }
    }
}
