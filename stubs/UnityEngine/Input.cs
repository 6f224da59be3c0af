// Stand-in for Unity's input: Input (per-frame key and mouse state), KeyCode, and the IMGUI Event with its EventType.

using System.Collections.Generic;

namespace UnityEngine
{
    // Unity's names and numbers, so that Enum.Parse of a key name works.
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public sealed class Event
    {
        /// <summary>The event of the OnGUI pass running now; null outside OnGUI.</summary>
        public static Event current { get; internal set; }

        internal Vector2 screen;   // screen pixels from the top-left
        public EventType type { get; set; }
        public int button { get; set; }
        public Vector2 delta { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }

        /// <summary>In GUI space: the inverse of GUI.matrix applied to the screen position.</summary>
        public Vector2 mousePosition => GUI.matrix.inverse.MultiplyPoint3x4(screen);

        public void Use() { type = EventType.Used; }
    }

    /// <summary>What was pressed in the frame now running (queued through Engine before it).</summary>
    public static class Input
    {
        internal static Vector2 Mouse;   // screen pixels from the top-left
        internal static readonly HashSet<KeyCode> Keys = new();
        internal static readonly HashSet<int> Buttons = new();

        /// <summary>Counts y from the bottom of the screen.</summary>
        public static Vector3 mousePosition => new(Mouse.x, Screen.height - Mouse.y, 0);
        // A queued key is pressed and released within its frame.
        public static bool GetKeyDown(KeyCode key) => Keys.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Keys.Contains(key);
        public static bool GetMouseButtonDown(int button) => Buttons.Contains(button);

        internal static void Take(List<Event> events)
        {
            Keys.Clear();
            Buttons.Clear();
            foreach (var e in events)
            {
                if (e.type == EventType.MouseDown) { Buttons.Add(e.button); Keys.Add(KeyCode.Mouse0 + e.button); }
                else if (e.type == EventType.KeyDown && e.keyCode != KeyCode.None) Keys.Add(e.keyCode);
            }
        }
    }
}
