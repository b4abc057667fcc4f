// Stand-in for Unity's object model (UnityEngine): Object, GameObject, Component, Behaviour, MonoBehaviour,
// Transform, RectTransform, their lifecycle, Instantiate, and the player loop that the host drives with
// PlayerLoop.Frame(). Not the engine: the host program plays it. Only members the mod or the host call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && !this;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destruction happens at once here; Unity's Destroy waits until the end of the current
        /// frame.
        /// </summary>
        public static void Destroy(Object o) { if (o) o.OnDestroyed(); }
        internal virtual void OnDestroyed() => destroyed = true;

        public static T Instantiate<T>(T original) where T : Object => PlayerLoop.Clone(original, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            PlayerLoop.Clone(original, t => { t.position = position; t.rotation = rotation; });

        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            PlayerLoop.objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components.Prepend<Object>(g)).OfType<T>().ToArray();
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool alive;
        bool activeSelfValue = true;
        public int layer;
        public Transform transform => (Transform)components[0];
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => alive;

        public GameObject(string name = "New Game Object") : this(name, true) { }
        public GameObject(string name, params Type[] types) : this(name, true)
        {
            foreach (var t in types) AddComponent(t);
        }

        internal GameObject(string name, bool live)
        {
            this.name = name;
            PlayerLoop.objects.Add(this);
            components.Add(new Transform { gameObject = this });
            if (live) Refresh();
        }

        public static GameObject Find(string name) => FindObjectsByType<GameObject>(FindObjectsSortMode.None).FirstOrDefault(g => g.name == name);

        internal void SetActiveQuiet(bool value) => activeSelfValue = value;

        public void SetActive(bool value)
        {
            activeSelfValue = value;
            Refresh();
        }

        // Brings components to life or puts them to sleep when activeInHierarchy changes, as Unity does.
        internal void Refresh()
        {
            if (destroyed) return;
            bool now = activeSelfValue && (transform.parent == null || transform.parent.gameObject.alive);
            if (now == alive) return;
            alive = now;
            foreach (var c in components.ToArray())
            {
                if (!alive) { if (c is Behaviour b && b.enabled) PlayerLoop.Call(c, "OnDisable"); continue; }
                c.Wake();
                if (!alive) return;
            }
            foreach (var child in transform.children.ToArray()) child.gameObject.Refresh();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>
        /// RequireComponent and DisallowMultipleComponent are not consulted here, so no required
        /// component is added and duplicates are allowed; Unity does both.
        /// </summary>
        public Component AddComponent(Type type) => Attach((Component)Activator.CreateInstance(type, true), true);

        internal Component Attach(Component c, bool live)
        {
            c.gameObject = this;
            if (c is Transform t)
            {
                t.Replace(transform);
                components[0] = t;
                return t;
            }
            components.Add(c);
            if (c is MonoBehaviour mb) PlayerLoop.behaviours.Add(mb);
            if (live && alive) c.Wake();
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            if (!includeInactive && !alive) return;
            results.AddRange(components.OfType<T>());
            foreach (var child in transform.children) child.gameObject.GetComponentsInChildren(includeInactive, results);
        }

        public T GetComponentInParent<T>()
        {
            // Inactive objects are searched too; Unity's overload without includeInactive skips
            // inactive GameObjects.
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal override void OnDestroyed()
        {
            if (destroyed) return;
            var t = transform;
            foreach (var child in t.children.ToArray()) child.gameObject.OnDestroyed();
            foreach (var c in components.ToArray()) c.OnDestroyed();
            t.parent?.children.Remove(t);
            alive = false;
            destroyed = true;
            PlayerLoop.objects.Remove(this);
        }
    }

    public class Component : Object
    {
        internal bool awoken;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        internal void Wake()
        {
            if (!awoken) { awoken = true; PlayerLoop.Call(this, "Awake"); }
            if (this is Behaviour b && b.enabled && gameObject.alive && !destroyed) PlayerLoop.Call(this, "OnEnable");
        }

        internal override void OnDestroyed()
        {
            if (destroyed) return;
            if (this is Behaviour b && b.enabled && gameObject.alive) PlayerLoop.Call(this, "OnDisable");
            if (awoken) PlayerLoop.Call(this, "OnDestroy");
            destroyed = true;
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool enabledValue = true;
        internal bool started;
        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (gameObject != null && gameObject.alive && awoken) PlayerLoop.Call(this, value ? "OnEnable" : "OnDisable");
            }
        }
        internal void SetEnabledQuiet(bool value) => enabledValue = value;
        public bool isActiveAndEnabled => enabled && gameObject.alive;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        Transform parentValue;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentValue; set => SetParent(value, true); }
        /// <summary>
        /// Only direct children are matched by exact name; Unity's Find also accepts a path such as
        /// "a/b".
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            parentValue?.children.Remove(this);
            parentValue = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
            gameObject.Refresh();
        }

        public Vector3 position
        {
            get => parentValue ? parentValue.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentValue ? parentValue.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => parentValue ? parentValue.rotation * localRotation : localRotation;
            set => localRotation = parentValue ? Quaternion.Inverse(parentValue.rotation) * value : value;
        }

        public Vector3 lossyScale => parentValue ? Vector3.Scale(parentValue.lossyScale, localScale) : localScale;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parentValue ? parentValue.TransformPoint(local) : local;
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentValue) p = parentValue.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }

        internal void SetParentQuiet(Transform p) { parentValue = p; p?.children.Add(this); }

        internal void Replace(Transform old)
        {
            CopyFrom(old);
            SetParentQuiet(old.parentValue);
            old.parentValue?.children.Remove(old);
            children.AddRange(old.children);
            foreach (var child in children) child.parentValue = this;
        }

        internal virtual void CopyFrom(Transform t)
        {
            localPosition = t.localPosition; localRotation = t.localRotation; localScale = t.localScale;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta, anchorMin = new(0.5f, 0.5f), anchorMax = new(0.5f, 0.5f), pivot = new(0.5f, 0.5f);

        // Anchors sit at the parent's pivot, so the anchored position is the local position.
        public Vector2 anchoredPosition
        {
            get => localPosition;
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta + (parent is RectTransform p ? p.rect.size * (anchorMax - anchorMin) : Vector2.zero);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        internal override void CopyFrom(Transform t)
        {
            base.CopyFrom(t);
            if (t is RectTransform r) { sizeDelta = r.sizeDelta; anchorMin = r.anchorMin; anchorMax = r.anchorMax; pivot = r.pivot; }
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public class TextAreaAttribute : Attribute { public TextAreaAttribute(int minLines, int maxLines) { } }
    [AttributeUsage(AttributeTargets.Field)] public class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Class)] public class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public class RequireComponent : Attribute { public RequireComponent(Type type) { } }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    public static class Screen
    {
        /// <summary>
        /// These are fixed and writable here, while Unity's Screen.width and height are read-only
        /// and report the actual window.
        /// </summary>
        public static int width = 1280, height = 720;
    }

    // The host's side of the engine: runs a frame, clones hierarchies, and clears the scene between worlds.
    public static class PlayerLoop
    {
        internal static readonly List<GameObject> objects = new();
        internal static readonly List<MonoBehaviour> behaviours = new();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new();

        internal static void Call(Component c, string message)
        {
            if (!methods.TryGetValue((c.GetType(), message), out var m))
            {
                for (var t = c.GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                methods[(c.GetType(), message)] = m;
            }
            m?.Invoke(c, null);
        }

        // One frame: Start for new behaviours, then Update for every live one, then input's per-frame flags reset.
        public static void Frame()
        {
            behaviours.RemoveAll(b => b.destroyed);
            var live = behaviours.Where(b => b.isActiveAndEnabled).ToArray();
            foreach (var b in live)
                if (!b.started && b.isActiveAndEnabled) { b.started = true; Call(b, "Start"); }
            foreach (var b in live)
                if (b.started && b.isActiveAndEnabled) Call(b, "Update");
            InputSystem.InputState.EndFrame();
        }

        public static void Reset()
        {
            try
            {
                foreach (var go in objects.Where(g => g.transform.parent == null).ToArray()) Object.Destroy(go);
            }
            finally
            {
                objects.Clear();
                behaviours.Clear();
                Resources.assets.Clear();
                Camera.all.Clear();
                Physics.colliders.Clear();
                InputSystem.InputState.Reset();
                EventSystems.EventSystem.current = null;
            }
        }

        internal static T Clone<T>(T original, Action<Transform> place) where T : Object
        {
            var source = original is Component oc ? oc.gameObject : (GameObject)(Object)original;
            var map = new Dictionary<Object, Object>();
            var root = CloneTree(source, map);
            root.name = source.name + "(Clone)";
            foreach (var (from, to) in map)
                if (from is Component c && c is not Transform) CopyFields(c, (Component)to, map);
            place?.Invoke(root.transform);
            root.Refresh();
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, false) { layer = source.layer };
            copy.SetActiveQuiet(source.activeSelf);
            map[source] = copy;
            foreach (var c in source.components)
            {
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(clone, false);
                if (clone is Transform t) t.CopyFrom((Transform)c);
                if (c is Behaviour b) ((Behaviour)clone).SetEnabledQuiet(b.enabled);
                map[c] = clone;
            }
            foreach (var child in source.transform.children)
            {
                var childCopy = CloneTree(child.gameObject, map);
                childCopy.transform.SetParentQuiet(copy.transform);
            }
            return copy;
        }

        // Copies the serialized fields (public or [SerializeField]); references into the clone point at the clone's own objects.
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (var t = from.GetType(); t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized || !(f.IsPublic || f.IsDefined(typeof(SerializeField)))) continue;
                    object value = f.GetValue(from);
                    // Other reference values, such as lists or plain class instances, are left at
                    // the clone's defaults, and arrays are copied shallowly; Unity's Instantiate
                    // serializes and copies serializable lists and classes as well.
                    if (value is Object o) value = map.TryGetValue(o, out var mapped) ? mapped : o;
                    else if (value is Array a) value = a.Clone();
                    else if (value != null && !f.FieldType.IsValueType && value is not string) continue;
                    f.SetValue(to, value);
                }
        }
    }
}
