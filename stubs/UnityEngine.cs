// Stand-in for Unity's engine core (UnityEngine): objects and their destroyed-is-null test,
// game objects, components, transforms and the vector math the plug-in uses. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> _live = new List<Object>();
        private bool _destroyed;

        public Object() { _live.Add(this); }

        public virtual string name { get; set; } = string.Empty;

        private static bool IsNull(Object o) => o is null || o._destroyed;
        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        internal void MarkDestroyed() => _destroyed = true;

        internal void Revive() { _destroyed = false; _live.Add(this); }

        /// <summary>
        /// Objects are marked destroyed at once here, so they test as null right away; Unity defers
        /// actual destruction until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject) gameObject.DestroyTree();
            else if (obj is Component component) component.gameObject.RemoveComponent(component);
            else obj?.MarkDestroyed();
        }

        /// <summary>
        /// Components are copied member by member, so a field that refers to another object in the
        /// copied tree still points at the original; Unity redirects such references to the copies.
        /// Awake also runs on inactive clones here, where Unity waits until the object becomes
        /// active.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = source.CloneTree(map);
            copy.name = source.name + "(Clone)";
            copy.transform.SetParent(parent, worldPositionStays);
            copy.AwakeTree();
            return (T)map[original];
        }

        internal static T[] FindAll<T>()
        {
            _live.RemoveAll(o => o._destroyed);
            return _live.OfType<T>().ToArray();
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAll<T>();
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Contains(typeof(RectTransform));
            Attach(rect ? new RectTransform() : new Transform());
            foreach (Type type in components)
            {
                if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
            }
        }

        private GameObject() { }

        public Transform transform => (Transform)_components[0];
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        // Hiding an object disables its components and those of its children.
        public void SetActive(bool value)
        {
            bool wasActive = activeInHierarchy;
            _activeSelf = value;
            if (!wasActive || activeInHierarchy) return;
            foreach (GameObject o in Tree(true).ToList())
            {
                foreach (Component c in o._components) c.OnDisabled();
            }
        }

        private void Attach(Component component)
        {
            component.Owner = this;
            _components.Add(component);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Awake runs at once even on an inactive object; Unity defers it until the object becomes
        /// active.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            component.RunAwake();
            return component;
        }

        internal void RemoveComponent(Component component)
        {
            _components.Remove(component);
            component.MarkDestroyed();
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => _components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => _components.OfType<T>().ToArray();

        private IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in transform)
            {
                foreach (GameObject o in child.gameObject.Tree(includeInactive)) yield return o;
            }
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Tree(includeInactive).SelectMany(o => o._components.OfType<T>()).ToArray();

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) =>
            Tree(includeInactive).SelectMany(o => o._components.Where(type.IsInstanceOfType)).ToArray();

        /// <summary>
        /// Inactive objects are searched too; Unity's overload without includeInactive skips
        /// inactive objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t is not null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found is not null) return found;
            }
            return default;
        }

        internal void DestroyTree()
        {
            transform.SetParent(null, false);
            foreach (GameObject o in Tree(true).ToList())
            {
                foreach (Component c in o._components) c.MarkDestroyed();
                o.MarkDestroyed();
            }
        }

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject { name = name, _activeSelf = _activeSelf };
            map[this] = copy;
            foreach (Component component in _components)
            {
                Component clone = component.CloneFor(copy);
                copy._components.Add(clone);
                map[component] = clone;
            }
            foreach (Transform child in transform)
            {
                child.gameObject.CloneTree(map).transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        internal void AwakeTree()
        {
            foreach (GameObject o in Tree(true).ToList())
            {
                foreach (Component c in o._components.ToList()) c.RunAwake();
            }
        }
    }

    public class Component : Object
    {
        internal GameObject Owner;

        public GameObject gameObject => Owner;
        public Transform transform => Owner.transform;
        public override string name { get => Owner.name; set => Owner.name = value; }

        public T GetComponent<T>() => Owner.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => Owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => Owner.GetComponentInParent<T>();

        internal void RunAwake()
        {
            for (Type type = GetType(); type != typeof(Component); type = type.BaseType)
            {
                MethodInfo awake = type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (awake == null) continue;
                awake.Invoke(this, null);
                return;
            }
        }

        internal Component CloneFor(GameObject owner)
        {
            var clone = (Component)MemberwiseClone();
            clone.Owner = owner;
            clone.Revive();
            clone.OnCloned();
            return clone;
        }

        internal virtual void OnCloned() { }

        internal virtual void OnDisabled() { }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag here: changing it calls no OnEnable or OnDisable as Unity does, and it does
        /// not feed the disable hook that SetActive uses.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Collider : Component { }

    public class Renderer : Component { }

    public class Canvas : Behaviour
    {
        public float scaleFactor { get; set; } = 1f;

        // Lays out every canvas, as the engine does at the end of each frame.
        public static void ForceUpdateCanvases() => UI.LayoutRebuilder.RebuildAll();
    }

    public class Transform : Component, IEnumerable
    {
        private Transform _parent;
        private List<Transform> _children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        // Enumerates the children as they are when it starts.
        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 position = this.position;
            Quaternion rotation = this.rotation;
            _parent?._children.Remove(this);
            _parent = parent;
            _parent?._children.Add(this);
            if (!worldPositionStays) return;
            this.position = position;
            this.rotation = rotation;
        }

        /// <summary>
        /// Scale is not modelled: world position is the parent's position plus its rotation applied
        /// to the local position, while Unity also scales by the parents' scale.
        /// </summary>
        public Vector3 position
        {
            get => _parent is null ? localPosition : _parent.position + _parent.rotation * localPosition;
            set => localPosition = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
        }

        public Quaternion rotation
        {
            get => _parent is null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t is not null; t = t._parent)
            {
                if (t == parent) return true;
            }
            return false;
        }

        internal override void OnCloned()
        {
            _parent = null;
            _children = new List<Transform>();
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Vector2.Scale(change, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += Vector2.Scale(change, pivot);
            }
        }

        // The size follows the parent's rect where the anchors are apart, else it is sizeDelta.
        public Rect rect
        {
            get
            {
                Vector2 parentSize = parent is RectTransform p ? new Vector2(p.rect.width, p.rect.height) : Vector2.zero;
                float width = parentSize.x * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float height = parentSize.y * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * width, -pivot.y * height, width, height);
            }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Vector4 border { get; private set; }

        /// <summary>
        /// The rect and pivot are dropped and the border stays zero; Unity's sprite keeps its rect
        /// and pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public enum TextureFormat { RGBA32 }

    public sealed class Texture2D : Object
    {
        private readonly Color[] _pixels;
        private readonly int _width;

        /// <summary>
        /// The format and mip chain flag are ignored here.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            _width = width;
            _pixels = new Color[width * height];
        }

        /// <summary>
        /// Coordinates are not clamped or repeated by wrap mode as in Unity; an x past the width
        /// lands in the next row, and an index outside the array throws.
        /// </summary>
        public void SetPixel(int x, int y, Color color) => _pixels[y * _width + x] = color;
        /// <summary>
        /// Empty here; Unity uploads the pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public sealed class Material : Object { }

    public static class Time
    {
        // The host moves these with each frame it runs.
        public static int frameCount { get; set; }
        public static float unscaledTime { get; set; }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        Mouse0, Mouse1, Mouse2
    }

    public static class Mathf
    {
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Max(float a, float b) => a > b ? a : b;
        public static int FloorToInt(float f) => (int)Math.Floor(f);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public override bool Equals(object other) => other is Vector2 v && v == this;
        public override int GetHashCode() => (x, y).GetHashCode();
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public void Normalize() => this = normalized;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && v == this;
        public override int GetHashCode() => (x, y, z).GetHashCode();
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Vector4 zero => new Vector4(0f, 0f, 0f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z + w * w;
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion Inverse(Quaternion q)
        {
            float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            return n > 0f ? new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n) : identity;
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        // Rotates the vector: q * (v, 0) * q⁻¹.
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0f) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
    }
}
