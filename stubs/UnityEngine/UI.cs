// Stand-in for Unity's uGUI: Canvas, CanvasRenderer, RectTransform (UnityEngine) and CanvasScaler, GraphicRaycaster, Graphic, Image (UnityEngine.UI). They hold what they are given; nothing renders.

using System;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class CanvasRenderer : Component { }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new(100, 100);

        // The lower-left and upper-right corners relative to their anchors; setting one keeps the other corner where it is.
        public Vector2 offsetMin
        {
            get => new(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
            set
            {
                var d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += new Vector2(d.x * (1 - pivot.x), d.y * (1 - pivot.y));
            }
        }

        public Vector2 offsetMax
        {
            get => new(anchoredPosition.x + sizeDelta.x * (1 - pivot.x), anchoredPosition.y + sizeDelta.y * (1 - pivot.y));
            set
            {
                var d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += new Vector2(d.x * pivot.x, d.y * pivot.y);
            }
        }

        /// <summary>
        /// Where it sits on the screen, in pixels from the top-left, under its nearest Canvas (scaled by that
        /// canvas's CanvasScaler); empty when there is no canvas above it.
        /// </summary>
        internal Rect ScreenRect()
        {
            float scale = 1;
            if (Area(this, ref scale) is not { } r) return default;   // canvas units, y up from the bottom
            return new Rect(r.x * scale, Screen.height - r.yMax * scale, r.width * scale, r.height * scale);
        }

        static Rect? Area(Transform t, ref float scale)
        {
            if (t == null) return null;
            if (t.GetComponent<Canvas>() != null)
            {
                var scaler = t.GetComponent<UI.CanvasScaler>();
                scale = scaler != null ? scaler.Scale() : 1;
                return new Rect(0, 0, Screen.width / scale, Screen.height / scale);
            }
            if (t is not RectTransform r || Area(t.parent, ref scale) is not { } p) return null;
            Vector2 lo = new(p.x + p.width * r.anchorMin.x, p.y + p.height * r.anchorMin.y);
            Vector2 hi = new(p.x + p.width * r.anchorMax.x, p.y + p.height * r.anchorMax.y);
            return Rect.MinMaxRect(lo.x + r.offsetMin.x, lo.y + r.offsetMin.y, hi.x + r.offsetMax.x, hi.y + r.offsetMax.y);
        }
    }
}

namespace UnityEngine.UI
{
    public sealed class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ScaleWithScreenSize }
        public enum ScreenMatchMode { MatchWidthOrHeight }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new(800, 600);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }

        // Only MatchWidthOrHeight is worked out: the width and height ratios blended in log space.
        internal float Scale()
        {
            double w = Math.Log2(Screen.width / referenceResolution.x), h = Math.Log2(Screen.height / referenceResolution.y);
            return (float)Math.Pow(2, w + (h - w) * matchWidthOrHeight);
        }
    }

    public sealed class GraphicRaycaster : MonoBehaviour { }

    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; }
        public bool raycastTarget { get; set; }
    }

    public sealed class Image : Graphic
    {
        public enum Type { Sliced }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }
}
