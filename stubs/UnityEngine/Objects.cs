// Stand-in for Unity's object model: Object (destroyed-equals-null), GameObject, Component, Transform, Behaviour, MonoBehaviour, textures, sprites and SceneManager.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        HideAndDontSave = 61,
    }

    public class Object
    {
        internal bool destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        static bool Alive(Object o) => o is not null && !o.destroyed;
        // As in Unity, a destroyed object equals null and is false as a bool.
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => a is null ? !Alive(b) : b is null ? !Alive(a) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Done at the end of the frame (Engine.Frame), as in Unity.</summary>
        public static void Destroy(Object obj)
        {
            if (Alive(obj) && !Engine.Pending.Contains(obj)) Engine.Pending.Add(obj);
        }

        // Scenes here never unload objects, so there is nothing to keep.
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>The first component of that type on an active object, or null.</summary>
        public static T FindAnyObjectByType<T>() where T : Object
        {
            foreach (var go in Engine.Objects)
                if (go.activeInHierarchy)
                    foreach (var c in go.components)
                        if (c is T t) return t;
            return null;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        bool _active = true;
        public Transform transform { get; }

        /// <summary>Adds those components; a RectTransform among them replaces the Transform.</summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Engine.Objects.Add(this);
            bool rect = components.Contains(typeof(RectTransform));
            transform = (Transform)AddComponent(rect ? typeof(RectTransform) : typeof(Transform));
            foreach (var t in components)
                if (t != typeof(Transform) && t != typeof(RectTransform)) AddComponent(t);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Awake runs at once.</summary>
        public Component AddComponent(Type type)
        {
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Throw(e.InnerException); throw; }
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour b)
            {
                b.serial = ++Engine.Serial;
                Engine.Behaviours.Add(b);
                // Awake is sent here even when the object is inactive, whereas Unity waits until
                // the object is first active.
                Engine.Send(b, "Awake");
            }
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        /// <summary>
        /// This stub only flips the flag, whereas Unity also sends OnEnable or OnDisable to the
        /// object's behaviours.
        /// </summary>
        public void SetActive(bool value) { _active = value; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        Transform _parent;
        public Transform parent => _parent;

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            _parent?.children.Remove(this);
            _parent = parent;
            parent?.children.Add(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled only stores the value here, whereas Unity also sends OnEnable or
        /// OnDisable.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    /// <summary>Its messages (Awake, Update, LateUpdate, OnGUI, OnDestroy, OnApplicationQuit) are found by reflection.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal int serial;
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Clamp }
    public enum SpriteMeshType { FullRect }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public static Texture2D whiteTexture { get; } = Filled(4, 4, "white");

        internal static Texture2D Filled(int w, int h, string name) => new(w, h, TextureFormat.RGBA32, false) { name = name };

        /// <summary>
        /// SetPixel stores nothing and Apply does nothing, so no pixel can be read back, unlike
        /// Unity.
        /// </summary>
        public void SetPixel(int x, int y, Color color) { }

        public void Apply() { }
    }

    public sealed class Sprite : Object
    {
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit,
            uint extrude, SpriteMeshType meshType, Vector4 border)
            => new();
    }

}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int buildIndex { get; internal set; }
    }

    /// <summary>Loading a scene only changes the active build index; no objects are unloaded.</summary>
    public static class SceneManager
    {
        internal static int Active;
        public static Scene GetActiveScene() => new() { buildIndex = Active };
        public static void LoadScene(int sceneBuildIndex) { Active = sceneBuildIndex; }
    }
}
