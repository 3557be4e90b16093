// Stand-in for Unity's UI (UnityEngine.UI) and TextMeshPro (TMPro): what the plugin sets on them is
// kept, and a text measures its wrapped lines from its font size. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class Button : Behaviour
    {
        private List<Action> clicks = new();

        public void AddListener(Action click) => clicks.Add(click);

        // What a click on the button does.
        public void Click()
        {
            if (enabled && gameObject.activeInHierarchy) foreach (Action click in clicks) click();
        }

        internal override Component CopyFor(GameObject owner)
        {
            var copy = (Button)base.CopyFor(owner);
            copy.clicks = new List<Action>(clicks);
            return copy;
        }
    }

    public class GraphicRaycaster : Behaviour { }
}

namespace TMPro
{
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Left = 4097, MidlineLeft = 4097 | 8192, Center = 514 }

    public class TMP_FontAsset : UnityEngine.Object { }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        // A glyph is this share of the font size wide, and a line this share of it high.
        private const float GlyphWidth = 0.5f, LineHeight = 1.2f;

        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
        public int maxVisibleLines { get; set; } = 99999;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }

        // The size the text takes at this font size: wrapped at width when width is above 0.
        public Vector2 GetPreferredValues(string value, float width, float height)
        {
            float glyph = fontSize * GlyphWidth;
            var lines = new List<float>();
            foreach (string paragraph in (value ?? "").Split('\n'))
            {
                float line = 0f;
                foreach (string word in paragraph.Split(' '))
                {
                    float w = word.Length * glyph, space = line > 0f ? glyph : 0f;
                    if (width > 0f && line > 0f && line + space + w > width) { lines.Add(line); line = w; }
                    else line += space + w;
                }
                lines.Add(line);
            }
            float widest = 0f;
            foreach (float l in lines) widest = Mathf.Max(widest, l);
            return new Vector2(widest, lines.Count * fontSize * LineHeight);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
