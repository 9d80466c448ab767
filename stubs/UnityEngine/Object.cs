// Stand-in for the engine's object model (UnityEngine): objects with names and instance ids,
// GameObjects with components and active state, and transforms with a real parent/child hierarchy.
// Nothing is rendered and no physics runs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Like the engine's, a destroyed object compares equal to null and converts to false.
    /// </summary>
    public class Object : Il2CppSystem.Object
    {
        private static int nextInstanceId = 1;
        private readonly int instanceId = nextInstanceId++;
        private string objectName = "";
        internal bool destroyed;

        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }

        public virtual string name { get => objectName; set => objectName = value ?? ""; }

        public int GetInstanceID() { return instanceId; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed, bNull = ReferenceEquals(b, null) || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            // Two wrappers of one object are the same object.
            return a.Pointer == b.Pointer;
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !ReferenceEquals(o, null) && !o.destroyed; }
        public override bool Equals(object o) { return o is Object other ? this == other : o == null && this == null; }
        public override int GetHashCode() { return instanceId; }
        public override string ToString() { return name + " (" + GetType().Name + ")"; }

        /// <summary>
        /// Destroyed at once; the engine waits for the end of the frame, which no caller relies on.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else obj.destroyed = true;
        }

        /// <summary>
        /// The delay is ignored and the object goes at once; the engine waits that many seconds.
        /// </summary>
        public static void Destroy(Object obj, float delay) { Destroy(obj); }
        public static void DestroyImmediate(Object obj) { Destroy(obj); }

        public static void DontDestroyOnLoad(Object obj)
        {
            var go = obj as GameObject ?? (obj as Component)?.gameObject;
            if (go) go.transform.root.gameObject.keepOnLoad = true;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return FindObjectsOfType<T>().FirstOrDefault();
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return (T[])FindObjectsOfType(typeof(T));
        }

        /// <summary>
        /// Active objects only, as the engine finds them.
        /// </summary>
        public static Object[] FindObjectsOfType(Type type)
        {
            var found = new List<Object>();
            foreach (var go in GameObject.all.ToArray())
            {
                if (!go || !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) found.Add(go);
                foreach (var c in go.components)
                    if (type.IsInstanceOfType(c) && (!(c is Behaviour b) || b.enabled)) found.Add(c);
            }
            var typed = Array.CreateInstance(type, found.Count);
            for (int i = 0; i < found.Count; i++) typed.SetValue(found[i], i);
            return (Object[])typed;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject go) return go.Clone(null) as T;
            if (original is Component c) return c.gameObject.Clone(null).GetComponent(c.GetType()) as T;
            throw new ArgumentException("Can't instantiate " + original);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var copy = Instantiate(original);
            var go = copy as GameObject ?? (copy as Component).gameObject;
            go.transform.SetParent(parent, false);
            return copy;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = Instantiate(original);
            var t = (copy as GameObject ?? (copy as Component).gameObject).transform;
            t.position = position;
            t.rotation = rotation;
            return copy;
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool keepOnLoad;
        private bool active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            all.Add(this);
            components.Add(new Transform { gameObject = this });
        }

        /// <summary>
        /// The pointer is ignored: this makes and registers a new object, where the interop wrapper
        /// would wrap the existing native one.
        /// </summary>
        public GameObject(IntPtr pointer) : this("New Game Object") { }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => active;
        public SceneManagement.Scene scene => SceneManagement.SceneManager.GetActiveScene();
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) { return tag == t; }

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy) transform.NotifyActive(activeInHierarchy);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            var ctor = type.GetConstructor(new[] { typeof(IntPtr) });
            var c = (Component)(ctor != null ? ctor.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance(type));
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy)
            {
                mb.Awaken();
                mb.SendMessageNow("OnEnable");
            }
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (c is Transform || !components.Remove(c)) return;
            if (c is MonoBehaviour mb) mb.Teardown();
            c.destroyed = true;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type) { return components.FirstOrDefault(type.IsInstanceOfType); }
        public T[] GetComponents<T>() { return components.OfType<T>().ToArray(); }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            transform.Walk(t =>
            {
                if (includeInactive || t.gameObject.activeInHierarchy) found.AddRange(t.gameObject.components.OfType<T>());
            });
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            // Inactive objects are searched too; the engine's parameterless form skips components
            // on inactive GameObjects.
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        /// <summary>
        /// An active object by name, or by path from a root.
        /// </summary>
        public static GameObject Find(string name)
        {
            if (name.Contains('/'))
            {
                int slash = name.IndexOf('/', name.StartsWith("/") ? 1 : 0);
                var rootName = name.Substring(0, slash).TrimStart('/');
                foreach (var root in all.Where(g => g.transform.parent == null && g.name == rootName).ToArray())
                {
                    var t = root.transform.Find(name.Substring(slash + 1));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            return all.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }

        internal void DestroyTree()
        {
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyTree();
            foreach (var c in components.ToArray())
                if (c is MonoBehaviour mb) mb.Teardown();
            foreach (var c in components) c.destroyed = true;
            if (transform.parent != null) transform.parent.children.Remove(transform);
            all.Remove(this);
            destroyed = true;
        }

        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(parent == null ? name + "(Clone)" : name) { layer = layer, tag = tag, active = active };
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (var c in components.Skip(1))
            {
                // AddComponent runs Awaken and OnEnable on the copy before its fields are copied
                // in; the engine copies first, so Awake sees the values.
                var made = copy.AddComponent(c.GetType());
                // Every instance field is copied, private and unserialized ones too, and
                // shallowly, so references into the original's hierarchy still point at the
                // original. The engine copies serialized fields only and repoints such references
                // at the clone.
                foreach (var f in c.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                    if (f.DeclaringType != typeof(Component) && f.DeclaringType != typeof(Object) && f.DeclaringType.IsSubclassOf(typeof(Component)))
                        f.SetValue(made, f.GetValue(c));
            }
            foreach (var child in transform.children.ToArray()) child.gameObject.Clone(copy.transform);
            return copy;
        }
    }

    public static class Resources
    {
        /// <summary>
        /// Every object of the type, inactive ones too.
        /// </summary>
        public static UnhollowerBaseLib.Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type)
        {
            var found = new List<Object>();
            foreach (var go in GameObject.all.ToArray())
            {
                if (type.type.IsInstanceOfType(go)) found.Add(go);
                found.AddRange(go.components.Where(type.type.IsInstanceOfType));
            }
            found.AddRange(ScriptableObject.all.Where(o => o && type.type.IsInstanceOfType(o)));
            return new UnhollowerBaseLib.Il2CppReferenceArray<Object>(found.ToArray());
        }
    }

    /// <summary>
    /// An asset: loaded, so Resources finds it, until destroyed.
    /// </summary>
    public class ScriptableObject : Object
    {
        internal static readonly List<ScriptableObject> all = new List<ScriptableObject>();

        public ScriptableObject() { all.Add(this); }
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string t) { return gameObject.tag == t; }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return gameObject.GetComponent(type); }
        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (this is MonoBehaviour mb && gameObject != null && gameObject.activeInHierarchy)
                    mb.SendMessageNow(value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Transform() { }
        public Transform(IntPtr pointer) : base(pointer) { }

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentTransform != null) t = t.parentTransform; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) { return children[index]; }

        /// <summary>
        /// True for the parent itself too, as in the engine.
        /// </summary>
        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t.parentTransform)
                if (t == parent) return true;
            return false;
        }

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 p) { return position + rotation * Vector3.Scale(lossyScale, p); }
        public Vector3 TransformDirection(Vector3 d) { return rotation * d; }
        public Vector3 InverseTransformDirection(Vector3 d) { return Quaternion.Inverse(rotation) * d; }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var s = lossyScale;
            var local = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
        }

        public void SetParent(Transform newParent) { SetParent(newParent, true); }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var pos = position;
            var rot = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            // Only position and rotation are kept; the engine also adjusts localScale so the world
            // scale stays.
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
            if (wasActive != gameObject.activeInHierarchy) NotifyActive(gameObject.activeInHierarchy);
        }

        /// <summary>
        /// A child by name, or by a path of names separated by '/'.
        /// </summary>
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        internal void Walk(Action<Transform> visit)
        {
            visit(this);
            foreach (var child in children.ToArray()) child.Walk(visit);
        }

        internal void NotifyActive(bool nowActive)
        {
            Walk(t =>
            {
                if (t != this && !t.gameObject.activeSelf) return;
                foreach (var mb in t.gameObject.components.OfType<MonoBehaviour>().ToArray())
                {
                    if (nowActive) mb.Awaken();
                    if (mb.enabled) mb.SendMessageNow(nowActive ? "OnEnable" : "OnDisable");
                }
            });
        }
    }
}
