// Stand-in for UnityEngine IMGUI (GUI, GUILayout, GUIStyle, GUIStyleState, GUISkin, FontStyle): each OnGUI pass records what it draws
// (kind, text, rect) in GUI.Recorded; GUI.Press / GUI.Type let the host press a button or type into a field in the next pass.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Records each IMGUI element's kind, text and estimated rect per pass instead of drawing it,
    /// with GUILayout placing elements along nested horizontal and vertical groups and sharing out
    /// leftover room when a group closes.
    /// </summary>
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public RectOffset padding = new RectOffset(), margin = new RectOffset();
        public int fontSize;
        public FontStyle fontStyle;
        public bool wordWrap;
        public float fixedHeight;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            padding = Copy(other.padding); margin = Copy(other.margin);
            fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap; fixedHeight = other.fixedHeight;
        }

        internal GUIStyle(int l, int r, int t, int b, bool wrap)
        {
            padding = new RectOffset(l, r, t, b); margin = new RectOffset(4, 4, 2, 2); wordWrap = wrap;
            normal.textColor = hover.textColor = active.textColor = focused.textColor = new Color(0.9f, 0.9f, 0.9f, 1f);
        }

        static RectOffset Copy(RectOffset o) => new RectOffset(o.left, o.right, o.top, o.bottom);

        // Text size estimate as the TMP stand-in makes it: a glyph is 0.55 em wide, a line 1.2 em high; size 0 means the skin's 13.
        internal float Size => fontSize > 0 ? fontSize : 13f;
        internal float TextWidth(string s) => 0.55f * Size * (s ?? "").Length + padding.left + padding.right;
        internal float Height(string s, float width)
        {
            if (fixedHeight > 0f) return fixedHeight;
            int lines = 1;
            if (wordWrap && width > 0f) lines = Mathf.Max(1, Mathf.CeilToInt((TextWidth(s) - padding.left - padding.right) / Mathf.Max(1f, width - padding.left - padding.right)));
            return lines * 1.2f * Size + padding.top + padding.bottom;
        }
    }

    public class GUISkin
    {
        public GUIStyle box = new GUIStyle(4, 4, 4, 4, false);
        public GUIStyle label = new GUIStyle(2, 2, 1, 2, true);
        public GUIStyle textField = new GUIStyle(3, 3, 1, 2, false);
        public GUIStyle button = new GUIStyle(6, 6, 3, 3, false);
    }

    public static class GUI
    {
        public class Item
        {
            public string Kind, Text;
            public Rect Rect;
            public override string ToString() => Kind + " \"" + Text + "\" " + Rect;
        }

        public static readonly List<Item> Recorded = new List<Item>();
        public static GUISkin skin = new GUISkin();
        static string press, typed;

        // Subscribed on first use of GUI (at the latest inside the first OnGUI pass, which then starts with an empty list).
        static GUI()
        {
            Driver.BeforeGUI += () => Recorded.Clear();
            Driver.AfterGUI += () => { if (Recorded.Count > 0) press = typed = null; };
            Driver.OnReset += () => { Recorded.Clear(); press = typed = null; skin = new GUISkin(); };
        }

        // The first button in the next drawn pass whose text contains textContains returns true (once).
        public static void Press(string textContains) => press = textContains;
        // The next text field drawn returns text (cut to its max length) once.
        public static void Type(string text) => typed = text;

        internal static Item Record(string kind, string text, Rect r)
        {
            var it = new Item { Kind = kind, Text = text, Rect = r };
            Recorded.Add(it);
            return it;
        }

        internal static bool Pressed(string text)
        {
            if (press == null || text == null || text.IndexOf(press, StringComparison.OrdinalIgnoreCase) < 0) return false;
            press = null;
            return true;
        }

        internal static string Typed(string text, int maxLength)
        {
            if (typed == null) return text;
            string t = maxLength > 0 && typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
            typed = null;
            return t;
        }
    }

    public static class GUILayout
    {
        // A group lays its entries along one axis; at its end, room left over goes to flexible spaces
        // (or, in a row without any, is shared by the buttons and fields, which stretch as in Unity).
        class Entry { public List<GUI.Item> Items = new List<GUI.Item>(); public float Size; public bool Flex, Stretch; }
        class Group { public bool Horiz; public Rect Area; public float Pos, Thick; public List<Entry> Entries = new List<Entry>(); }

        static readonly Stack<Group> groups = new Stack<Group>();

        public static void BeginArea(Rect screenRect, GUIStyle style)
        {
            // Any groups still open are dropped, so areas cannot nest in this stub, unlike Unity's
            // GUILayout.BeginArea.
            groups.Clear();
            GUI.Record("Area", "", screenRect);
            var p = style.padding;
            groups.Push(new Group { Area = new Rect(screenRect.x + p.left, screenRect.y + p.top, screenRect.width - p.left - p.right, screenRect.height - p.top - p.bottom) });
        }

        public static void EndArea() { if (groups.Count > 0) Close(groups.Pop()); }

        public static void BeginHorizontal()
        {
            var g = groups.Peek();
            groups.Push(new Group { Horiz = true, Area = g.Horiz ? new Rect(g.Area.x + g.Pos, g.Area.y, g.Area.width - g.Pos, g.Area.height) : new Rect(g.Area.x, g.Area.y + g.Pos, g.Area.width, g.Area.height - g.Pos) });
        }

        public static void EndHorizontal()
        {
            var h = groups.Pop();
            Close(h);
            var e = new Entry { Size = h.Horiz ? h.Thick : h.Pos };
            foreach (var x in h.Entries) e.Items.AddRange(x.Items);
            Add(groups.Peek(), e, h.Pos);
        }

        public static void Space(float pixels) { var g = groups.Peek(); Add(g, new Entry { Size = pixels }, 0f); }

        public static void FlexibleSpace() { var g = groups.Peek(); Add(g, new Entry { Flex = true }, 0f); }

        public static void Label(string text, GUIStyle style) => Element("Label", text, style, false);

        public static bool Button(string text, GUIStyle style)
        {
            Element("Button", text, style, true);
            // A button reports a press only through GUI.Press, matched by text and used once,
            // because this stub takes no pointer input; Unity's returns true when the user clicks
            // it.
            return GUI.Pressed(text);
        }

        public static string TextField(string text, int maxLength, GUIStyle style)
        {
            text = GUI.Typed(text, maxLength);
            Element("TextField", text, style, true);
            return text;
        }

        static void Element(string kind, string text, GUIStyle style, bool stretch)
        {
            var g = groups.Peek();
            var m = style.margin;
            Rect r;
            if (g.Horiz)
            {
                float w = style.TextWidth(text);
                r = new Rect(g.Area.x + g.Pos + m.left, g.Area.y + m.top, w, style.Height(text, 0f));
                Add(g, new Entry { Items = { GUI.Record(kind, text, r) }, Size = w + m.left + m.right, Stretch = stretch }, r.height + m.top + m.bottom);
            }
            else
            {
                float w = g.Area.width - m.left - m.right;
                r = new Rect(g.Area.x + m.left, g.Area.y + g.Pos + m.top, w, style.Height(text, w));
                Add(g, new Entry { Items = { GUI.Record(kind, text, r) }, Size = r.height + m.top + m.bottom }, w + m.left + m.right);
            }
        }

        static void Add(Group g, Entry e, float thick)
        {
            g.Entries.Add(e);
            g.Pos += e.Size;
            g.Thick = Mathf.Max(g.Thick, thick);
        }

        static void Close(Group g)
        {
            float left = (g.Horiz ? g.Area.width : g.Area.height) - g.Pos;
            if (left <= 0f) return;
            int flex = 0, stretch = 0;
            foreach (var e in g.Entries) { if (e.Flex) flex++; if (e.Stretch) stretch++; }
            bool toStretch = flex == 0 && g.Horiz;
            int n = toStretch ? stretch : flex;
            if (n == 0) return;
            float each = left / n, shift = 0f;
            foreach (var e in g.Entries)
            {
                bool grows = toStretch ? e.Stretch : e.Flex;
                foreach (var it in e.Items)
                {
                    var r = it.Rect;
                    if (g.Horiz) { r.x += shift; if (grows) r.width += each; } else r.y += shift;
                    it.Rect = r;
                }
                if (grows) { e.Size += each; shift += each; }
            }
            g.Pos += left;
        }
    }
}
