// Stand-in for UnityEngine's object model (no engine here): objects with Unity's truth test, game objects,
// components, behaviours and their messages, the transform hierarchy, cloning, and HostStubs.World, which steps frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        string objectName = "";
        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() => id;
        public override string ToString() => name;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => id;
        public static implicit operator bool(Object o) => o is object && !o.destroyed;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (!a && !b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object target, float delay = 0f) => HostStubs.World.Destroy(target, delay);
        public static void DestroyImmediate(Object target) => HostStubs.World.DestroyNow(target);
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object =>
            HostStubs.World.objects.Where(g => g && g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, false, position, rotation);

        protected virtual Object CloneSelf() => (Object)MemberwiseClone();

        static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                // This is a memberwise copy, so the original and the clone share every reference
                // field. Unity's Instantiate of an asset copies its serialized data, so nested
                // serializable arrays, lists and classes are not shared there.
                Object copy = original.CloneSelf();
                copy.destroyed = false;
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject root = CopyTree(source, map);
            root.name = source.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, (Component)pair.Value, map);
            Transform t = root.transform;
            if (parent) t.SetParent(parent, false);
            if (position.HasValue) { t.position = position.Value; t.rotation = rotation.Value; }
            else if (worldStays) { t.position = source.transform.position; t.rotation = source.transform.rotation; }
            HostStubs.World.Built(root);
            return original is Component c ? map[c] : root;
        }

        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform.GetType(), true) { layer = source.layer, tag = source.tag };
            copy.activeSelfField = source.activeSelf;
            map[source] = copy;
            map[source.transform] = copy.transform;
            source.transform.CopyPlacement(copy.transform);
            foreach (Component c in source.components)
            {
                if (c is Transform) continue;
                Component cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.gameObject = copy;
                copy.components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in source.transform.children.ToArray())
            {
                GameObject cg = CopyTree(child.gameObject, map);
                cg.transform.parentField = copy.transform;
                copy.transform.children.Add(cg.transform);
            }
            return copy;
        }

        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type type = from.GetType(); type != null && type != typeof(Component); type = type.BaseType)
            {
                if (type == typeof(MonoBehaviour)) continue;
                bool stub = type.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || !(stub || f.IsPublic || f.IsDefined(typeof(SerializeField)))) continue;
                    // Only Objects, and arrays or List<T> of Objects, are remapped or rebuilt. Any
                    // other reference value, such as a List<int> or a serializable class, is
                    // shared by original and copy. Unity's serialization copies those values
                    // instead.
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
            }
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o: return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case Array a when typeof(Object).IsAssignableFrom(a.GetType().GetElementType()):
                    Array copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) copy.SetValue(Remap(a.GetValue(i), map), i);
                    return copy;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>)
                    && typeof(Object).IsAssignableFrom(value.GetType().GetGenericArguments()[0]):
                    IList newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) newList.Add(Remap(item, map));
                    return newList;
                default: return value;
            }
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// The new instance gets its type's name and receives no Awake or OnEnable. In Unity, a
        /// created ScriptableObject has an empty name and gets both messages.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T { name = typeof(T).Name };
    }

    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type type) { m_Type0 = type; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfField = true;
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; private set; }

        public GameObject(string name, params Type[] components) : this(name, components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform), false)
        {
            HostStubs.World.Built(this);
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        internal GameObject(string name, Type transformType, bool _)
        {
            this.name = name;
            transform = (Transform)Activator.CreateInstance(transformType, true);
            transform.gameObject = this;
            components.Add(transform);
            HostStubs.World.objects.Add(this);
        }

        public bool activeSelf => activeSelfField;
        public bool activeInHierarchy => activeSelfField && !destroyed && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (value == activeSelfField) return;
            bool was = activeInHierarchy;
            activeSelfField = value;
            HostStubs.World.ActiveChanged(this, was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(transform)) return transform;
                Transform old = transform;
                transform = (Transform)Activator.CreateInstance(type, true);
                transform.gameObject = this;
                old.CopyPlacement(transform);
                transform.parentField = old.parentField;
                transform.children.AddRange(old.children);
                foreach (Transform child in old.children) child.parentField = transform;
                if (old.parentField) old.parentField.children[old.parentField.children.IndexOf(old)] = transform;
                components[components.IndexOf(old)] = transform;
                return transform;
            }
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            HostStubs.World.Added(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.components.OfType<T>());
            foreach (Transform child in go.transform.children.ToArray()) Collect(child.gameObject, includeInactive, found);
        }
        public T GetComponentInParent<T>()
        {
            // Inactive objects are searched as well. Unity's GetComponentInParent, without
            // includeInactive, skips components on inactive game objects.
            for (Transform t = transform; t; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T c) return c;
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag => gameObject.tag;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        bool enabledField = true;
        public bool enabled
        {
            get => enabledField;
            set { if (value == enabledField) return; enabledField = value; HostStubs.World.EnabledChanged(this); }
        }
        public bool isActiveAndEnabled => enabledField && gameObject && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, onEnabled;
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentField;
        internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 lp;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public virtual Vector3 localPosition { get => lp; set => lp = value; }

        internal virtual void CopyPlacement(Transform to)
        {
            to.lp = lp;
            to.localRotation = localRotation;
            to.localScale = localScale;
        }

        public Transform parent { get => parentField; set => SetParent(value, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentField) return;
            bool was = gameObject.activeInHierarchy;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            if (parentField) parentField.children.Remove(this);
            parentField = p;
            if (p) p.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p ? p.lossyScale : Vector3.one;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            HostStubs.World.ActiveChanged(gameObject, was);
        }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public Vector3 position
        {
            get => parentField ? parentField.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentField ? parentField.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parentField ? parentField.rotation * localRotation : localRotation;
            set => localRotation = parentField ? Quaternion.Inverse(parentField.rotation) * value : value;
        }
        public Vector3 lossyScale => parentField ? Vector3.Scale(parentField.lossyScale, localScale) : localScale;
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parentField ? parentField.TransformPoint(local) : local;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = parentField ? parentField.InverseTransformPoint(p) : p;
            Vector3 v = Quaternion.Inverse(localRotation) * (local - localPosition);
            return new Vector3(Div(v.x, localScale.x), Div(v.y, localScale.y), Div(v.z, localScale.z));
        }
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public Transform root => parentField ? parentField.root : this;
        /// <summary>
        /// Only direct children are matched, by their whole name. Unity's Find also follows
        /// slash-separated paths such as "a/b" into deeper children.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);
        public bool IsChildOf(Transform other) => other && (this == other || (parentField && parentField.IsChildOf(other)));
        public int GetSiblingIndex() => parentField ? parentField.children.IndexOf(this) : 0;
        public void SetSiblingIndex(int index)
        {
            if (!parentField) return;
            parentField.children.Remove(this);
            parentField.children.Insert(Mathf.Clamp(index, 0, parentField.children.Count), this);
        }
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }

    // The rect follows Unity's rules: the anchors place a reference area in the parent's rect, sizeDelta adds to
    // its size, and anchoredPosition puts the pivot relative to the pivot's point of that area.
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }
        float z;

        internal override void CopyPlacement(Transform to)
        {
            base.CopyPlacement(to);
            if (!(to is RectTransform r)) return;
            r.anchorMin = anchorMin; r.anchorMax = anchorMax; r.pivot = pivot;
            r.sizeDelta = sizeDelta; r.anchoredPosition = anchoredPosition; r.z = z;
        }

        Rect ParentRect => parentField is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);
        void Area(out Vector2 min, out Vector2 size)
        {
            Rect p = ParentRect;
            min = p.min + Vector2.Scale(p.size, anchorMin);
            size = Vector2.Scale(p.size, anchorMax - anchorMin);
        }
        Vector2 Reference { get { Area(out Vector2 min, out Vector2 size); return min + Vector2.Scale(size, pivot); } }

        public override Vector3 localPosition
        {
            get { Vector2 p = Reference + anchoredPosition; return new Vector3(p.x, p.y, z); }
            set { anchoredPosition = (Vector2)value - Reference; z = value.z; }
        }
        public Rect rect
        {
            get
            {
                Area(out _, out Vector2 size);
                size += sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }
        public void GetLocalCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin);
            corners[1] = new Vector3(r.xMin, r.yMax);
            corners[2] = new Vector3(r.xMax, r.yMax);
            corners[3] = new Vector3(r.xMax, r.yMin);
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            GetLocalCorners(corners);
            for (int i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]);
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public static class Random
    {
        /// <summary>
        /// The fixed seed makes every run draw the same sequence. Unity's Random starts from a
        /// different seed each run unless InitState is called.
        /// </summary>
        static readonly System.Random random = new System.Random(1);
        public static float value => (float)random.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max <= min ? min : random.Next(min, max);
    }

    public static class Debug
    {
        /// <summary>
        /// Lines has no counterpart in Unity's Debug. Each warning and error is appended to it as
        /// text, and only errors are also printed, to standard error.
        /// </summary>
        public static readonly List<string> Lines = new List<string>();
        public static void LogWarning(object message) => Lines.Add("Warning: " + message);
        public static void LogError(object message) { Lines.Add("Error: " + message); Console.Error.WriteLine(message); }
        public static void LogException(Exception exception) => LogError(exception);
    }
}

namespace HostStubs
{
    using UnityEngine;

    // The stand-in's frame loop. Step runs one frame: Start where due, then FixedUpdate, Update and LateUpdate on
    // every enabled behaviour of an active object, then the destroys that have come due.
    public static class World
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<(float due, Object target)> pending = new List<(float, Object)>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        public static event Action FrameStarted;

        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.unscaledDeltaTime = deltaTime;
            Time.deltaTime = deltaTime * Time.timeScale;
            // FixedUpdate runs exactly once per Step, and fixedDeltaTime is overwritten with that
            // frame's scaled deltaTime. Unity runs FixedUpdate zero or more times per frame, at
            // its own fixed step.
            Time.fixedDeltaTime = Time.deltaTime;
            Time.time += Time.deltaTime;
            Time.unscaledTime += deltaTime;
            Time.frameCount++;
            FrameStarted?.Invoke();
            foreach (MonoBehaviour b in Live()) if (!b.started && Runs(b)) { b.started = true; Send(b, "Start"); }
            foreach (string message in new[] { "FixedUpdate", "Update", "LateUpdate" })
                foreach (MonoBehaviour b in Live()) if (b.started && Runs(b)) Send(b, message);
            foreach (var item in pending.Where(p => p.due <= Time.time).ToArray()) { pending.Remove(item); DestroyNow(item.target); }
            Input.NextFrame();
        }

        public static void Steps(int frames, float deltaTime = 1f / 60f) { for (int i = 0; i < frames; i++) Step(deltaTime); }

        public static void Run(float seconds, float deltaTime = 1f / 60f) { for (float t = 0f; t < seconds - 1e-5f; t += deltaTime) Step(deltaTime); }

        static List<MonoBehaviour> Live() => objects.Where(g => g && g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();
        static bool Runs(MonoBehaviour b) => b && b.enabled && b.gameObject.activeInHierarchy;

        internal static void Send(MonoBehaviour b, string message)
        {
            var key = (b.GetType(), message);
            if (!messages.TryGetValue(key, out MethodInfo method))
            {
                for (Type t = b.GetType(); method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = method;
            }
            if (method == null) return;
            try { method.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Built(GameObject root) { if (root.activeInHierarchy) Activate(root); }

        internal static void Added(Component c)
        {
            if (c is MonoBehaviour b && c.gameObject.activeInHierarchy) Wake(b);
        }

        static void Wake(MonoBehaviour b)
        {
            if (!b.awoken) { b.awoken = true; Send(b, "Awake"); }
            if (b && b.enabled && !b.onEnabled && b.gameObject.activeInHierarchy) { b.onEnabled = true; Send(b, "OnEnable"); }
        }

        static void Activate(GameObject go)
        {
            foreach (MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour>(false)) if (b) Wake(b);
        }

        static void Deactivate(GameObject go)
        {
            foreach (MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour>(true))
                if (b && b.onEnabled) { b.onEnabled = false; Send(b, "OnDisable"); }
        }

        internal static void ActiveChanged(GameObject go, bool was)
        {
            bool now = go.activeInHierarchy;
            if (now && !was) Activate(go);
            else if (was && !now) Deactivate(go);
        }

        internal static void EnabledChanged(Behaviour behaviour)
        {
            if (!(behaviour is MonoBehaviour b) || !b.gameObject.activeInHierarchy) return;
            if (b.enabled) Wake(b);
            else if (b.onEnabled) { b.onEnabled = false; Send(b, "OnDisable"); }
        }

        internal static void Destroy(Object target, float delay)
        {
            if (target) pending.Add((Time.time + delay, target));
        }

        internal static void DestroyNow(Object target)
        {
            if (!target) return;
            switch (target)
            {
                case GameObject go:
                    foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                    foreach (Component c in go.components.ToArray()) if (!(c is Transform)) DestroyNow(c);
                    go.transform.destroyed = true;
                    if (go.transform.parentField) go.transform.parentField.children.Remove(go.transform);
                    go.destroyed = true;
                    objects.Remove(go);
                    break;
                case Transform t:
                    if (!t.gameObject.destroyed) { DestroyNow(t.gameObject); return; }
                    t.destroyed = true;
                    break;
                case Component c:
                    if (c is MonoBehaviour b)
                    {
                        if (b.onEnabled) { b.onEnabled = false; Send(b, "OnDisable"); }
                        if (b.awoken) Send(b, "OnDestroy");
                    }
                    c.gameObject.components.Remove(c);
                    c.destroyed = true;
                    break;
                default:
                    // A ScriptableObject or other plain Object is only marked destroyed here.
                    // Unity also sends OnDisable and OnDestroy to a ScriptableObject that is
                    // destroyed.
                    target.destroyed = true;
                    break;
            }
        }
    }
}
