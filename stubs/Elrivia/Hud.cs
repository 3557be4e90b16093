// Stand-in for Elrivia UI's HUD: its compass, key hints, food timers and vital bars.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace Elrivia.UI
{
    public class Compass
    {
        private RectTransform _root;

        public Compass(Transform parent)
        {
            _root = Gui.Rect("compass", parent);
            _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 1f);
            _root.anchoredPosition = new Vector2(0f, -30f);
            _root.sizeDelta = new Vector2(600f, 40f);
            Gui.Text("heading", _root, "N");
        }

        public void Tick()
        {
            if (!_root.gameObject.activeSelf) _root.gameObject.SetActive(true);
        }
    }

    public class HudView
    {
        private const float BuffStep = 60f;

        private readonly RectTransform _root;
        private Compass _compass;
        private RectTransform _foodRow;
        private List<Buff> _foodPool = new();
        private RectTransform _hintsL, _hintsR, _hintsPlace;
        private Bar _hp, _st, _ei;
        private Bar[] _gauges;
        private RectTransform _power;
        private string _laidOut;
        private int _ticks;
        private TMP_Text _autoLine;

        public HudView()
        {
            _root = Gui.Stretch(Gui.Rect("elrivia-hud", Root.Canvas));
            RectTransform bars = Root.Window("bars", _root);
            bars.anchorMin = bars.anchorMax = new Vector2(0.5f, 0f);
            bars.pivot = Vector2.zero;
            bars.anchoredPosition = new Vector2(-200f, 100f);
            bars.sizeDelta = new Vector2(400f, 100f);
            _compass = new Compass(_root);
            _autoLine = Gui.Text("auto-line", _root, "", 16f);
            _foodRow = Corner("food", new Vector2(0.5f, 0f), new Vector2(-90f, 210f), new Vector2(180f, 48f));
            for (int i = 0; i < 3; i++) _foodPool.Add(new Buff(_foodRow, i));
            _hintsL = Corner("hints-left", Vector2.zero, new Vector2(20f, 20f), new Vector2(300f, 80f));
            Gui.Text("hint", _hintsL, "Inventory [Tab]  Map [M]");
            _hintsR = Corner("hints-right", new Vector2(1f, 0f), new Vector2(-320f, 20f), new Vector2(300f, 80f));
            Gui.Text("hint", _hintsR, "Attack [LMB]  Block [RMB]");
            _hintsPlace = Corner("hints-place", new Vector2(1f, 0f), new Vector2(-320f, 100f), new Vector2(300f, 20f));
            _hp = new Bar(bars, "health", 60f, 400f, 20f);
            _st = new Bar(bars, "stamina", 36f, 300f, 14f);
            _ei = new Bar(bars, "eitr", 18f, 300f, 14f);
            _gauges = new[] { new Bar(bars, "adrenaline", 0f, 300f, 10f) };
            _power = Gui.Rect("power", bars);
            _power.anchorMin = _power.anchorMax = _power.pivot = Vector2.zero;
            _power.anchoredPosition = new Vector2(420f, 20f);
            _power.sizeDelta = new Vector2(64f, 64f);
        }

        private RectTransform Corner(string name, Vector2 anchor, Vector2 at, Vector2 size)
        {
            RectTransform rect = Gui.Rect(name, _root);
            rect.anchorMin = rect.anchorMax = anchor;
            rect.pivot = Vector2.zero;
            rect.anchoredPosition = at;
            rect.sizeDelta = size;
            return rect;
        }

        public void Tick()
        {
            _compass.Tick();
            GameObject looked = Player.m_localPlayer != null ? Player.m_localPlayer.m_hovering : null;
            Smelter smelter = looked != null ? looked.GetComponent<Smelter>() : null;
            _autoLine.text = smelter != null ? Smelters.AutoLine(smelter) : "";
            foreach (RectTransform hints in new[] { _hintsL, _hintsR, _hintsPlace })
                if (!hints.gameObject.activeSelf) hints.gameObject.SetActive(true);

            List<Player.Food> foods = Player.m_localPlayer != null ? Player.m_localPlayer.GetFoods() : new List<Player.Food>();
            for (int i = 0; i < _foodPool.Count; i++) _foodPool[i].Show(i < foods.Count ? foods[i] : null);

            // The layout is due every tenth tick, and when the bars that show change.
            bool eitr = Player.m_localPlayer != null && Player.m_localPlayer.GetMaxEitr() > 0f;
            string shown = "hp st" + (eitr ? " ei" : "");
            if (++_ticks % 10 != 0 && shown == _laidOut) return;
            _laidOut = shown;
            _ei.Root.gameObject.SetActive(eitr);
            Gauges();
        }

        // Elrivia's layout pass over the bars and the power gauge.
        private void Gauges()
        {
            foreach (Bar bar in new[] { _hp, _st, _ei }.Concat(_gauges)) bar.Fit();
        }

        public class Buff
        {
            public RectTransform Root;
            private readonly TMP_Text _timer;

            public Buff(Transform row, int index)
            {
                Root = Gui.Rect("buff", row);
                Root.anchorMin = Root.anchorMax = Root.pivot = Vector2.zero;
                Root.anchoredPosition = new Vector2(index * BuffStep, 0f);
                Root.sizeDelta = new Vector2(48f, 48f);
                _timer = Gui.Text("timer", Root, "");
                Root.gameObject.SetActive(false);
            }

            public void Show(Player.Food food)
            {
                if (Root.gameObject.activeSelf != (food != null)) Root.gameObject.SetActive(food != null);
                if (food != null) _timer.text = Mathf.RoundToInt(food.m_time / 60f) + "m";
            }
        }

        public class Bar
        {
            public RectTransform Root;
            private float _h;
            private TMP_Text _label, _val;

            public Bar(Transform parent, string name, float y, float width, float height)
            {
                Root = Gui.Rect(name, parent);
                Root.anchorMin = Root.anchorMax = Root.pivot = Vector2.zero;
                Root.anchoredPosition = new Vector2(0f, y);
                _h = height;
                Root.sizeDelta = new Vector2(width, height);
                _label = Gui.Text("label", Root, name);
                _val = Gui.Text("value", Root, "100");
                Fit();
            }

            public void Width(float x, float width)
            {
                Root.anchoredPosition = new Vector2(x, Root.anchoredPosition.y);
                Root.sizeDelta = new Vector2(width, Root.sizeDelta.y);
            }

            // The label and the number as tall as the bar.
            internal void Fit()
            {
                foreach (TMP_Text text in new[] { _label, _val }) text.rectTransform.sizeDelta = new Vector2(80f, _h);
            }
        }
    }
}
