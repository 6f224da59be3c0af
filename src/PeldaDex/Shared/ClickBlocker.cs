// A click on this mod's window must not reach the game behind it. So the
// window itself is an area the game says no to outright: its own UI raycaster
// standing over the screen first, switched off when hidden.

using UnityEngine;
using UnityEngine.UI;

namespace PeldaDex.Shared
{
    internal sealed class ClickBlocker
    {
        private readonly GameObject _root;
        private readonly RectTransform _area;

        public ClickBlocker(string name)
        {
            _root = new GameObject(name);
            Object.DontDestroyOnLoad(_root);
            var canvas = _root.AddComponent<Canvas>();   // it always wins
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // 32767 is the highest sort order a canvas takes, so this raycaster is asked before
            // any other overlay canvas.
            canvas.sortingOrder = 32767;
            _root.AddComponent<GraphicRaycaster>();
            var area = new GameObject("Area", typeof(RectTransform), typeof(CanvasRenderer),
                typeof(Image));
            area.transform.SetParent(_root.transform, false);
            // Invisible, but still a raycast target, so it catches clicks.
            area.GetComponent<Image>().color = Color.clear;
            _area = (RectTransform)area.transform;
            // Anchor and pivot at the bottom-left corner make anchoredPosition the rect's
            // bottom-left in screen pixels, since this canvas has no scaler.
            _area.anchorMin = Vector2.zero;
            _area.anchorMax = Vector2.zero;
            _area.pivot = Vector2.zero;
            _root.SetActive(false);
        }

        public void Update(bool shown, Rect screenRect)
        {
            if (_root == null) return;
            if (shown)
            {   // UI space counts up from the bottom, the window's rect from the top
                // For example, a window at y 100 and 200 tall on a 1080 screen sits 780 up.
                _area.anchoredPosition = new Vector2(screenRect.x, Screen.height - screenRect.yMax);
                _area.sizeDelta = screenRect.size;
            }
            if (_root.activeSelf != shown) _root.SetActive(shown);
        }

        public void Destroy()
        {
            if (_root != null) Object.Destroy(_root);
        }

        /// <summary>The pointer this frame, in the window's own (top-left) rect space.</summary>
        public static bool MouseIn(Rect screenRect)
        {
            var m = Input.mousePosition;
            // Input.mousePosition counts y from the bottom, so it is flipped to match the rect.
            return screenRect.Contains(new Vector2(m.x, Screen.height - m.y));
        }
    }
}
