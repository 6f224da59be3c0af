// Stand-in for Unity's IMGUI (UnityEngine.GUI, GUIStyle, GUIContent, GUIUtility): controls hit-test the current Event and the Repaint pass records what they draw.

using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, MiddleLeft, MiddleCenter, MiddleRight }
    public enum FontStyle { Bold }
    public enum TextClipping { Clip }

    /// <summary>Thrown to end a GUI pass; the engine lets it end the OnGUI call quietly.</summary>
    public sealed class ExitGUIException : Exception { }

    public sealed class GUIContent
    {
        public static readonly GUIContent none = new("");
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public sealed class GUIStyleState
    {
        public Color textColor;
        public Texture2D background;
        internal GUIStyleState Copy() => (GUIStyleState)MemberwiseClone();
    }

    public sealed class GUIStyle
    {
        public static GUIStyle none { get; } = new();

        // Classes, as in Unity: a copy gets states of its own, so `normal = { textColor = c }` changes the copy only.
        public GUIStyleState normal = new(), hover = new(), active = new(), focused = new();
        public GUIStyleState onNormal = new(), onHover = new(), onActive = new();
        public RectOffset padding = new(), margin = new(), border = new();
        public int fontSize;   // 0: the default, 13
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public TextClipping clipping;
        public bool richText = true, wordWrap;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            (normal, hover, active, focused) = (other.normal.Copy(), other.hover.Copy(), other.active.Copy(), other.focused.Copy());
            (onNormal, onHover, onActive) = (other.onNormal.Copy(), other.onHover.Copy(), other.onActive.Copy());
            (padding, margin, border) = (other.padding.Copy(), other.margin.Copy(), other.border.Copy());
            (fontSize, fontStyle, alignment, clipping, richText, wordWrap) =
                (other.fontSize, other.fontStyle, other.alignment, other.clipping, other.richText, other.wordWrap);
        }

        /// <summary>An estimate: about half the font size a character, 1.25 a line, plus padding.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : 13;
            var text = content?.text ?? "";
            var lines = (richText ? Engine.StripTags(text) : text).Split('\n');
            return new Vector2(Mathf.Ceil(lines.Max(l => l.Length) * size * 0.5f) + padding.horizontal,
                Mathf.Ceil(lines.Length * size * 1.25f) + padding.vertical);
        }
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle box, button, label, toggle, textField;

        internal static GUISkin Default()
        {
            var back = Texture2D.Filled(12, 12, "box");
            GUIStyle Style(TextAnchor anchor, RectOffset padding) => new()
            {
                alignment = anchor, padding = padding, border = new RectOffset(6, 6, 6, 6),
                normal = { background = back },
            };
            return new GUISkin
            {
                name = "Stand-in skin",
                box = Style(TextAnchor.UpperCenter, new RectOffset(4, 4, 4, 4)),
                button = Style(TextAnchor.MiddleCenter, new RectOffset(6, 6, 3, 3)),
                label = new GUIStyle { padding = new RectOffset(0, 0, 3, 3), wordWrap = true },
                toggle = new GUIStyle { padding = new RectOffset(15, 0, 3, 0) },
                textField = Style(TextAnchor.UpperLeft, new RectOffset(3, 3, 3, 3)),
            };
        }
    }

    public static class GUIUtility
    {
        /// <summary>The id of the control with keyboard focus; 0 is none.</summary>
        public static int keyboardControl { get; set; }
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = GUISkin.Default();
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;

        // Control ids: named controls keep one id for their name; the others count in call order
        // within one behaviour's OnGUI call, offset by that behaviour, so they are the same in
        // every pass and frame that draws the same controls.
        internal static readonly Dictionary<string, int> Ids = new();
        static readonly Dictionary<int, string> Names = new();
        static int _owner, _count;
        static string _nextName;

        /// <summary>Unity resets the GUI state before each OnGUI call.</summary>
        internal static void Begin(int owner)
        {
            matrix = Matrix4x4.identity;
            enabled = true;
            color = backgroundColor = Color.white;
            (_owner, _count, _nextName) = (owner, 0, null);
        }

        internal static void Clear()
        {
            Begin(0);
            Ids.Clear();
            Names.Clear();
            GUIUtility.keyboardControl = 0;
        }

        static int NextId()
        {
            var name = _nextName;
            _nextName = null;
            if (name == null) return _owner * 10000 + ++_count;
            if (!Ids.TryGetValue(name, out int id)) Names[Ids[name] = id = 1_000_000_000 + Ids.Count] = name;
            return id;
        }

        public static void SetNextControlName(string name) { _nextName = name; }
        public static string GetNameOfFocusedControl() => Names.TryGetValue(GUIUtility.keyboardControl, out var n) ? n : "";

        /// <summary>The current event when it is a button-0 press or release (or other type) inside r, while enabled.</summary>
        static Event Hit(Rect r, EventType type)
        {
            var e = Event.current;
            bool mouse = type == EventType.MouseDown || type == EventType.MouseUp;
            return e != null && enabled && e.type == type && (!mouse || e.button == 0) && r.Contains(e.mousePosition) ? e : null;
        }

        static void Draw(string kind, Rect r, string text, bool? on = null)
        {
            if (Engine.Recording == null) return;
            Vector2 a = matrix.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin)), b = matrix.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax));
            Engine.Recording.Add(new Drawn { Kind = kind, Text = text ?? "", Rect = Rect.MinMaxRect(a.x, a.y, b.x, b.y), Enabled = enabled, On = on });
        }

        /// <summary>A press inside is used; the release inside is the click.</summary>
        static bool Clicked(Rect r)
        {
            if (Hit(r, EventType.MouseDown) is { } down) down.Use();
            else if (Hit(r, EventType.MouseUp) is { } up) { up.Use(); return true; }
            return false;
        }

        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            NextId();
            Draw("button", position, content?.text);
            return Clicked(position);
        }

        public static bool Toggle(Rect position, bool value, string text, GUIStyle style)
        {
            NextId();
            Draw("toggle", position, text, value);
            return Clicked(position) ? !value : value;
        }

        /// <summary>Focus on a press inside; while focused, typed characters and Backspace (both used).</summary>
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            int id = NextId();
            text ??= "";
            Draw("field", position, text);
            if (Hit(position, EventType.MouseDown) is { } down) { GUIUtility.keyboardControl = id; down.Use(); }
            var e = Event.current;
            if (e == null || !enabled || e.type != EventType.KeyDown || GUIUtility.keyboardControl != id) return text;
            if (e.keyCode == KeyCode.Backspace)
            {
                if (text.Length > 0) text = text[..^1];
                e.Use();
            }
            else if (e.character != '\0' && !char.IsControl(e.character))
            {
                if (maxLength <= 0 || text.Length < maxLength) text += e.character;
                e.Use();
            }
            return text;
        }

        public static void Label(Rect position, string text, GUIStyle style) => Draw("label", position, text);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Draw("box", position, content?.text);
        public static void DrawTexture(Rect position, Texture image) => Draw("texture", position, image ? image.name : "");
    }
}
