// An on-screen text box in uGUI, on an overlay canvas of its own.

using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeldaDex.Shared
{
    /// <summary>
    /// Builds its canvas lazily on the first Measure or Draw. Draw has to be repeated every frame,
    /// and LateUpdate called once per frame, or the box hides itself.
    /// </summary>
    internal sealed class TextBox
    {
        public const float FontSize = 18f;

        /// <summary>A font of its own; without one, the game's player-name font.</summary>
        public TMP_FontAsset Font { get; set; }

        /// <summary>
        /// The size the text needs, padding included — kept for as long as the
        /// text and the font stay the same.
        /// </summary>
        public Vector2 Measure(string text)
        {
            Prepare();
            // Prepare may just have swapped the font, so a font change invalidates the cached size
            // as well as a text change.
            if (text != _measured || _text.font != _measuredFont)
            {
                Vector2 s = _text.GetPreferredValues(text);
                // Rounded up, then padded. A preferred size of 101.3 by 20.2 gives 102 + 24 = 126
                // wide and 21 + 20 = 41 tall.
                _measuredSize = new Vector2(Mathf.Ceil(s.x) + Padding.horizontal,
                                            Mathf.Ceil(s.y) + Padding.vertical);
                _measured = text;
                _measuredFont = _text.font;
            }
            return _measuredSize;
        }

        public void Draw(Rect rect, string text)
        {
            Prepare();
            if (_text.text != text) _text.text = text;
            // The rect counts y downward from the top-left, and the box is anchored and pivoted
            // there, so y is negated. The values are canvas units: with a 1080 reference height, a
            // 2160-pixel-tall screen doubles them.
            _box.anchoredPosition = new Vector2(rect.x, -rect.y);
            _box.sizeDelta = rect.size;
            // LateUpdate compares against this to decide whether the box stays visible.
            _drawnFrame = Time.frameCount;
        }

        /// <summary>Called once in LateUpdate: not drawn since then means not drawn now.</summary>
        public void LateUpdate()
        {
            if (_root == null) return;
            // The box stays up if it was drawn this frame or the previous one, and only while
            // PanelStack.Hidden is false.
            bool want = Time.frameCount - _drawnFrame <= 1 && !PanelStack.Hidden;
            if (_root.activeSelf != want) _root.SetActive(want);
        }

        public void Destroy()
        {
            if (_root != null) Object.Destroy(_root);
        }

        /// <summary>
        /// Left, right, top and bottom insets, in that order. Measure adds them, and Build insets
        /// the text by the same amounts.
        /// </summary>
        private static readonly RectOffset Padding = new RectOffset(12, 12, 10, 10);
        private static Sprite _boxSprite;
        /// <summary>
        /// This is set even when no texture is found, so the lookup runs once for every TextBox.
        /// </summary>
        private static bool _lookedForBox;
        private readonly string _name;
        private readonly TextAlignmentOptions _alignment;
        private GameObject _root;
        private RectTransform _box;
        private TextMeshProUGUI _text;
        private string _measured;
        private TMP_FontAsset _measuredFont;
        private Vector2 _measuredSize;
        /// <summary>
        /// This starts far enough back that LateUpdate hides the box until the first Draw.
        /// </summary>
        private int _drawnFrame = -100;

        public TextBox(string name, TextAlignmentOptions alignment)
        {
            _name = name;
            _alignment = alignment;
        }

        private void Prepare()
        {
            // Unity's null check is also true after Destroy, so using the box again rebuilds it.
            if (_root == null) Build();
            // The name-tag font can be null until one is found; the text then keeps its existing
            // font.
            var font = Font != null ? Font : PlayerNames.NameTagFont();
            if (font != null && _text.font != font) _text.font = font;
            if (!_root.activeSelf && !PanelStack.Hidden) _root.SetActive(true);
        }

        private void Build()
        {
            _root = new GameObject("PeldaDex " + _name);
            Object.DontDestroyOnLoad(_root);
            var canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 32766;   // the click blocker sits at 32767; it wins
            var scaler = _root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // Scaling follows screen height only, so width in canvas units grows on wider screens.
            scaler.matchWidthOrHeight = 1f;

            var box = new GameObject("Box", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            box.transform.SetParent(_root.transform, false);
            _box = (RectTransform)box.transform;
            _box.anchorMin = _box.anchorMax = _box.pivot = new Vector2(0, 1);
            var img = box.GetComponent<Image>();
            // Neither the box nor its text takes raycasts, so clicks pass through to whatever is
            // under them.
            img.raycastTarget = false;
            var sprite = BoxSprite();
            if (sprite != null)
            {
                img.sprite = sprite;
                // Sliced drawing keeps the skin's borders at their size for any box size.
                img.type = Image.Type.Sliced;
            }
            else
            {
                img.color = new Color(0f, 0f, 0f, 0.65f);
            }

            var textObj = new GameObject("Text", typeof(RectTransform), typeof(CanvasRenderer));
            textObj.transform.SetParent(box.transform, false);
            var tr = (RectTransform)textObj.transform;
            tr.anchorMin = Vector2.zero;
            tr.anchorMax = Vector2.one;
            tr.offsetMin = new Vector2(Padding.left, Padding.bottom);
            tr.offsetMax = new Vector2(-Padding.right, -Padding.top);
            _text = textObj.AddComponent<TextMeshProUGUI>();
            _text.raycastTarget = false;
            _text.richText = true;
            _text.fontSize = FontSize;
            _text.color = Color.white;
            _text.alignment = _alignment;
            // With no wrapping, the preferred width is that of the longest line, and only explicit
            // line breaks add height.
            _text.textWrappingMode = TextWrappingModes.NoWrap;
            _text.overflowMode = TextOverflowModes.Overflow;

            _root.SetActive(false);
        }

        private static Sprite BoxSprite()
        {
            if (!_lookedForBox)
            {
                // The flag is set before the lookup, so a missing texture is never retried.
                _lookedForBox = true;
                var skin = GUI.skin.box;
                var tex = skin.normal.background;
                if (tex != null)
                {
                    var b = skin.border;
                    // The border is passed in Sprite.Create's order: left, bottom, right, top.
                    _boxSprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                        new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
                        new Vector4(b.left, b.bottom, b.right, b.top));
                }
            }
            return _boxSprite;
        }
    }
}
