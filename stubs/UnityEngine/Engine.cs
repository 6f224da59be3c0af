// Stand-in for Unity's player loop (Engine: not Unity API, driven by the example host and the tests), Time, Screen and the screen record (Drawn).

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using TMPro;

namespace UnityEngine
{
    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }

    /// <summary>One thing the last Repaint drew.</summary>
    public sealed class Drawn
    {
        public string Kind;    // button, toggle, field, label, box, texture, text (an active TextMeshPro text)
        public string Text;
        public Rect Rect;      // screen pixels from the top-left; empty for a text outside any canvas
        public bool Enabled;
        internal bool? On;     // a toggle's value

        public override string ToString()
        {
            var s = Kind + (On == null ? "" : On.Value ? " [x]" : " [ ]") + " \"" + Text + "\"";
            if (Rect.width != 0 || Rect.height != 0)
                s += $" at ({Math.Round(Rect.x)},{Math.Round(Rect.y)} {Math.Round(Rect.width)}x{Math.Round(Rect.height)})";
            return Enabled ? s : s + " (disabled)";
        }
    }

    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new();
        internal static readonly List<MonoBehaviour> Behaviours = new();   // in the order they were added
        internal static readonly List<Object> Pending = new();             // destroyed at the end of the frame
        internal static List<Drawn> Recording;                             // set during Repaint only
        internal static int Serial;
        static List<Event> _queued = new();
        static IReadOnlyList<Drawn> _record = Array.Empty<Drawn>();
        static readonly Dictionary<(System.Type, string), MethodInfo> Methods = new();
        static readonly Regex Tags = new(@"</?[#A-Za-z][^<>]*>");

        public static IReadOnlyList<Drawn> Record => _record;

        public static void Frame(float seconds = 0.1f)
        {
            Time.unscaledTime += seconds;
            Time.frameCount++;
            var events = _queued;
            _queued = new List<Event>();
            Input.Take(events);

            foreach (var b in Live()) Send(b, "Update");
            foreach (var b in Live()) Send(b, "LateUpdate");

            Pass(At(EventType.Layout));
            foreach (var e in events) Pass(e);
            Recording = new List<Drawn>();
            try
            {
                Pass(At(EventType.Repaint));
                foreach (var go in Objects.Where(o => o.activeInHierarchy))
                    foreach (var t in go.components.OfType<TMP_Text>())
                        if (t.enabled && !string.IsNullOrEmpty(t.text))
                            Recording.Add(new Drawn { Kind = "text", Text = t.text, Enabled = true, Rect = (t.transform as RectTransform)?.ScreenRect() ?? default });
                _record = Recording;
            }
            finally { Recording = null; }
            DestroyPending();
        }

        /// <summary>Screen pixels from the top-left. The mouse moves there and stays.</summary>
        public static void Click(float x, float y, int button)
        {
            MoveMouse(x, y);
            _queued.Add(At(EventType.MouseDown, button));
            _queued.Add(At(EventType.MouseUp, button));
        }

        public static void MoveMouse(float x, float y) { Input.Mouse = new Vector2(x, y); }

        public static void Scroll(float x, float y, float dy)
        {
            MoveMouse(x, y);
            var e = At(EventType.ScrollWheel);
            e.delta = new Vector2(0, dy);
            _queued.Add(e);
        }

        public static void Key(KeyCode key, char character = '\0')
        {
            var e = At(EventType.KeyDown);
            (e.keyCode, e.character) = (key, character);
            _queued.Add(e);
        }

        public static void Type(string text)
        {
            foreach (var c in text) Key(KeyCode.None, c);
        }

        public static void Quit()
        {
            foreach (var b in Behaviours.ToArray()) if (!b.destroyed) Send(b, "OnApplicationQuit");
        }

        /// <summary>For tests: every object destroyed now; input, focus, GUI state, record, scene and control ids cleared. Time keeps going.</summary>
        public static void Reset()
        {
            foreach (var go in Objects.ToArray()) if (go.transform.parent == null) Destroy(go);
            DestroyPending();
            Objects.Clear();
            Behaviours.Clear();
            _queued.Clear();
            Input.Take(_queued);
            Input.Mouse = default;
            Event.current = null;
            GUI.Clear();
            _record = Array.Empty<Drawn>();
            SceneManagement.SceneManager.Active = 0;
            Serial = 0;
        }

        static void Destroy(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var b in go.components.OfType<MonoBehaviour>().ToArray()) Send(b, "OnDestroy");
                foreach (var c in go.components) c.destroyed = true;
                Behaviours.RemoveAll(b => b.gameObject == go);
                go.transform.SetParent(null);
                Objects.Remove(go);
            }
            else if (o is Transform) return;   // as in Unity, a Transform goes only with its object
            else if (o is Component c)
            {
                if (c is MonoBehaviour b) { Send(b, "OnDestroy"); Behaviours.Remove(b); }
                c.gameObject.components.Remove(c);
            }
            o.destroyed = true;
        }

        // OnDestroy may destroy more; those go in the same round.
        static void DestroyPending()
        {
            while (Pending.Count > 0)
            {
                var now = Pending.ToArray();
                Pending.Clear();
                foreach (var o in now) Destroy(o);
            }
        }

        static Event At(EventType type, int button = 0) => new() { type = type, button = button, screen = Input.Mouse };

        // Checked one by one, so a behaviour switched off by an earlier one is skipped.
        static IEnumerable<MonoBehaviour> Live() =>
            Behaviours.ToArray().Where(b => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy);

        static void Pass(Event e)
        {
            Event.current = e;
            try
            {
                foreach (var b in Live())
                    if (Find(b.GetType(), "OnGUI") != null)
                    {
                        GUI.Begin(b.serial);
                        Send(b, "OnGUI");
                    }
            }
            finally { Event.current = null; GUI.Begin(0); }
        }

        static MethodInfo Find(System.Type type, string message)
        {
            if (Methods.TryGetValue((type, message), out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, System.Type.EmptyTypes, null);
            return Methods[(type, message)] = m;
        }

        /// <summary>Calls the message if the behaviour has it; what it throws is logged, not rethrown.</summary>
        internal static void Send(MonoBehaviour b, string message)
        {
            var m = Find(b.GetType(), message);
            if (m == null) return;
            try { m.Invoke(b, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (ExitGUIException) { }
            catch (Exception e) { Console.Out.WriteLine(e); }
        }

        internal static string StripTags(string text) => Tags.Replace(text, "");
    }
}
