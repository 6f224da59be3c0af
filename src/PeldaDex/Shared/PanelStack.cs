// Where the mods' panels go: stacked down the right edge of the screen, in
// units of a 1080-high screen, so a panel keeps its size on any resolution.

using System.Collections.Generic;
using UnityEngine;

namespace PeldaDex.Shared
{
    internal static class PanelStack
    {
        public const float Height = 1080f;
        private const float Margin = 16f, Top = 60f, Gap = 8f;

        /// <summary>
        /// Hides every panel, the icon bar and the text boxes, as a player's "hide UI" key would.
        /// </summary>
        public static bool Hidden { get; set; }

        /// <summary>
        /// Scales GUI.matrix to 1080-high units; width is the screen's width in those units. Give
        /// the returned matrix back to End.
        /// </summary>
        public static Matrix4x4 Begin(out float width)
        {
            var prev = GUI.matrix;
            float s = Scale;
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
            // For example, 2560x1440 gives a scale of 1.333 and a width of 1920.
            width = Screen.width / s;
            return prev;
        }

        public static void End(Matrix4x4 prev) { GUI.matrix = prev; }

        /// <summary>
        /// The panel's rect at the right edge, below every panel of a lower order placed this
        /// frame or the last.
        /// </summary>
        public static Rect Place(string id, int order, Vector2 size)
        {
            int now = Time.frameCount;
            _placed[id] = new Placed(order, size, now);
            float y = Top;
            foreach (var p in _placed)
            {
                var o = p.Value;
                // Panels are drawn one after another, so one placed later in this frame is only
                // known from the last. Older ones are gone. Equal orders go by id, so two panels
                // never land on the same spot.
                if (p.Key == id || now - o.Frame > 1) continue;
                if (o.Order < order || (o.Order == order && string.CompareOrdinal(p.Key, id) < 0))
                    y += o.Size.y + Gap;
            }
            return new Rect(Screen.width / Scale - Margin - size.x, y, size.x, size.y);
        }

        private static float Scale => Screen.height / Height;

        private readonly record struct Placed(int Order, Vector2 Size, int Frame);

        private static readonly Dictionary<string, Placed> _placed = new Dictionary<string, Placed>();
    }
}
