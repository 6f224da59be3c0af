// The row of mod icons at the bottom-right of the screen. Each mod draws its
// icon from its own OnGUI; one hidden host object draws the row and catches
// the clicks, which the mod collects on its next Draw.

using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PeldaDex.Shared
{
    internal static class IconBar
    {
        public enum State { Normal, Pressed, Needs }
        public enum Click { None, Left, Right }

        // In the 1080-high units of PanelStack.
        private const float Size = 32f, Gap = 4f, Margin = 8f;
        private static readonly Color Highlight = new Color(1f, 0.8f, 0.3f, 1f);

        private static GameObject _host;
        private static ClickBlocker _blocker;   // the icons' own, beside the windows' ones
        private static GUIStyle _tipStyle;
        private static readonly Dictionary<string, Entry> _icons = new Dictionary<string, Entry>();

        private sealed class Entry
        {
            public string Id, Title, Hover;
            public int Order, Frame;
            public Texture2D Texture;
            public State State;
            public KeyCode Key;
            public Click Pending;
        }

        public static void Patch()
        {
            if (_host != null) return;
            _host = new GameObject("PeldaDex IconBar");
            _host.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(_host);
            _host.AddComponent<IconBarHost>();
            _blocker = new ClickBlocker("PeldaDex IconBar ClickBlocker");
        }

        /// <summary>
        /// Keeps the icon on the bar, and gives the click caught on it since the last call, once.
        /// </summary>
        public static Click Draw(string id, int order, string[] pixels, State state, string title,
            KeyCode key, string hover)
        {
            if (!_icons.TryGetValue(id, out var icon))
                _icons[id] = icon = new Entry { Id = id, Texture = Pixels(pixels) };
            icon.Order = order;
            icon.State = state;
            icon.Title = title;
            icon.Key = key;
            icon.Hover = hover;
            icon.Frame = Time.frameCount;
            var click = icon.Pending;
            icon.Pending = Click.None;
            return click;
        }

        public static void HostGUI(GameObject host)
        {
            // A stray second host draws nothing, so the bar is never drawn twice.
            if (host != _host) return;
            // The host's OnGUI may run before or after a mod's, so a draw from the frame before
            // still counts. The lowest order sits at the right edge, the next to its left.
            // Nothing is drawn while the panels are hidden, so the blocker comes down too.
            var shown = _icons.Values.Where(i => !PanelStack.Hidden && Time.frameCount - i.Frame <= 2)
                .OrderBy(i => i.Order).ThenBy(i => i.Id, System.StringComparer.Ordinal).ToList();
            // The blocker covers the row while it is drawn, in screen pixels.
            float scale = Screen.height / PanelStack.Height, row = shown.Count * (Size + Gap) - Gap;
            _blocker.Update(shown.Count > 0, new Rect(Screen.width - (Margin + row) * scale,
                Screen.height - (Margin + Size) * scale, row * scale, Size * scale));
            if (shown.Count == 0) return;

            var prev = PanelStack.Begin(out float width);
            try
            {
                var e = Event.current;
                Entry over = null;
                var overRect = new Rect();
                float x = width - Margin - Size;
                foreach (var icon in shown)
                {
                    var r = new Rect(x, PanelStack.Height - Margin - Size, Size, Size);
                    x -= Size + Gap;
                    if (r.Contains(e.mousePosition))
                    {
                        over = icon;
                        overRect = r;
                        // The press is used too, so nothing behind the icon takes it. The click
                        // counts on the release.
                        if ((e.type == EventType.MouseDown || e.type == EventType.MouseUp) && e.button <= 1)
                        {
                            if (e.type == EventType.MouseUp) icon.Pending = e.button == 0 ? Click.Left : Click.Right;
                            e.Use();
                        }
                    }
                    DrawIcon(r, icon);
                }
                if (over != null) Tooltip(overRect, over, width);
            }
            finally { PanelStack.End(prev); }
        }

        public static void HostDestroyed()
        {
            // The next Patch makes another.
            _host = null;
            _blocker.Destroy();
        }

        private static void DrawIcon(Rect r, Entry icon)
        {
            var old = GUI.color;
            // Pressed (its panel is open) gets a plain backdrop and a darker icon; Needs (it has
            // something to show) a backdrop in the highlight colour.
            if (icon.State != State.Normal)
            {
                GUI.color = icon.State == State.Needs ? Highlight : old;
                GUI.Box(r, GUIContent.none, GUI.skin.box);
            }
            GUI.color = icon.State == State.Pressed ? new Color(0.7f, 0.7f, 0.7f, 1f) : old;
            GUI.DrawTexture(new Rect(r.x + 2, r.y + 2, r.width - 4, r.height - 4), icon.Texture);
            GUI.color = old;
        }

        private static void Tooltip(Rect r, Entry icon, float width)
        {
            // Made here because GUI.skin is only there inside OnGUI.
            _tipStyle ??= new GUIStyle(GUI.skin.box)
            {
                fontSize = 13,
                alignment = TextAnchor.MiddleLeft,
                richText = true,
                wordWrap = false,
                padding = new RectOffset(8, 8, 4, 4),
            };
            string text = "<b>" + icon.Title + "</b>" + (icon.Key != KeyCode.None ? " [" + icon.Key + "]" : "")
                + (string.IsNullOrEmpty(icon.Hover) ? "" : "\n" + icon.Hover);
            var size = _tipStyle.CalcSize(new GUIContent(text));
            // Above the icon, right-aligned with it, so it stays on the screen.
            float x = Mathf.Max(0f, Mathf.Min(r.xMax, width - Margin) - size.x);
            GUI.Label(new Rect(x, r.y - Gap - size.y, size.x, size.y), text, _tipStyle);
        }

        private static Texture2D Pixels(string[] rows)
        {
            int height = rows.Length, width = rows[0].Length;
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,   // crisp pixels, however large it is drawn
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
            };
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    // Texture rows start at the bottom, so the strings, written top-down, are flipped.
                    texture.SetPixel(x, height - 1 - y, Colour(x < rows[y].Length ? rows[y][x] : '.'));
                }
            texture.Apply();
            return texture;
        }

        /// <summary>One colour a letter; '.' and any other letter are clear.</summary>
        private static Color Colour(char c) => c switch
        {
            'K' => new Color(0.1f, 0.09f, 0.12f, 1f),   // dark outline
            'W' => Color.white,
            'S' => new Color(1f, 0.62f, 0.72f, 1f),     // pink
            'D' => new Color(0f, 0f, 0f, 0.35f),        // dim shadow
            _ => Color.clear,
        };
    }
}
