// A panel's own uGUI overlay canvas, behind its IMGUI controls: the backdrop,
// and the text IMGUI cannot draw (rich-text names in the game's name-tag font).

using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeldaDex.Shared
{
    /// <summary>
    /// Built on the first Back. Every OnGUI pass starts at Back and fills its text slots from the
    /// first again, so the Layout, event and Repaint passes of one frame share the same slots.
    /// </summary>
    internal sealed class WindowCanvas
    {
        public const float FontSize = 15f;

        private readonly string _name;
        private readonly List<TextMeshProUGUI> _slots = new List<TextMeshProUGUI>();
        private GameObject _root;
        private RectTransform _back;
        private int _used;
        private int _drawnFrame = -100;   // hidden until the first Back

        public WindowCanvas(string name) { _name = name; }

        public void Back(Rect panel)
        {
            if (_root == null) Build();
            // Shown at once, so a panel opened this frame does not wait for LateUpdate.
            if (!_root.activeSelf && !PanelStack.Hidden) _root.SetActive(true);
            Place(_back, panel);
            _used = 0;
            _drawnFrame = Time.frameCount;
        }

        public void Name(Rect rect, string text, Color colour)
        {
            if (_root == null) return;
            if (_used == _slots.Count) _slots.Add(NewSlot());
            var slot = _slots[_used++];
            // The font can turn up later, once a player's name tag is on the scene.
            var font = PlayerNames.NameTagFont();
            if (font != null && slot.font != font) slot.font = font;
            // Set only on change, since new text makes TMP build its mesh again.
            if (slot.text != text) slot.text = text;
            slot.color = colour;
            Place((RectTransform)slot.transform, rect);
            if (!slot.gameObject.activeSelf) slot.gameObject.SetActive(true);
        }

        public void LateUpdate()
        {
            if (_root == null) return;
            // OnGUI runs after LateUpdate, so a draw from the previous frame still counts.
            bool want = Time.frameCount - _drawnFrame <= 1 && !PanelStack.Hidden;
            if (_root.activeSelf != want) _root.SetActive(want);
            // Slots past the last pass's count held text that is no longer drawn.
            for (int i = _used; i < _slots.Count; i++)
                if (_slots[i].gameObject.activeSelf) _slots[i].gameObject.SetActive(false);
        }

        public void Destroy()
        {
            if (_root != null) Object.Destroy(_root);
        }

        private static void Place(RectTransform t, Rect rect)
        {
            // In the scaler's 1080-high units. From a top-left anchor, down is negative.
            t.anchoredPosition = new Vector2(rect.x, -rect.y);
            t.sizeDelta = rect.size;
        }

        private void Build()
        {
            _root = new GameObject("PeldaDex " + _name);
            Object.DontDestroyOnLoad(_root);
            var canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Under the click blocker (32767) and the text boxes (32766), so a notice shows over
            // a window.
            canvas.sortingOrder = 32765;
            var scaler = _root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // Height only, to match PanelStack's units.
            scaler.matchWidthOrHeight = 1f;

            var back = new GameObject("Back", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            back.transform.SetParent(_root.transform, false);
            _back = TopLeft(back);
            var img = back.GetComponent<Image>();
            // Nothing here takes raycasts. Blocking clicks is left to ClickBlocker.
            img.raycastTarget = false;
            img.color = new Color(0.08f, 0.08f, 0.1f, 0.88f);
            _root.SetActive(false);
        }

        private TextMeshProUGUI NewSlot()
        {
            var obj = new GameObject("Text " + _slots.Count, typeof(RectTransform), typeof(CanvasRenderer));
            obj.transform.SetParent(_root.transform, false);
            TopLeft(obj);
            var text = obj.AddComponent<TextMeshProUGUI>();
            text.raycastTarget = false;
            text.richText = true;
            text.fontSize = FontSize;
            text.alignment = TextAlignmentOptions.Left;   // middle-left
            // One line; a name too long for its column ends in "...".
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            return text;
        }

        private static RectTransform TopLeft(GameObject obj)
        {
            var t = (RectTransform)obj.transform;
            // Top-left anchor and pivot, to match GUI rects that count down from the top.
            t.anchorMin = t.anchorMax = t.pivot = new Vector2(0, 1);
            return t;
        }
    }
}
