// Stand-in for the Unity engine's object model: objects, game objects, components, transforms and
// the frame loop. Written from what the mod and the host's part call; it holds no engine code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the Unity object model in plain C#. Every Object enters a live list, destroyed ones
    /// compare equal to null, and Destroy waits for the end of the frame. Awake runs by reflection
    /// once a behaviour sits on an active object. Engine.Frames drives the loop that calls Start,
    /// Update and LateUpdate and then carries out the queued destroys.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, DontUnloadUnusedAsset = 32, HideAndDontSave = 61 }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public class Object
    {
        internal static readonly List<Object> live = new List<Object>();
        private static readonly List<Object> doomed = new List<Object>();
        internal bool destroyed;
        private string ownName = "";

        public Object() { live.Add(this); }

        public virtual string name { get => ownName; set => ownName = value; }
        public HideFlags hideFlags { get; set; }

        // A destroyed object compares equal to null, as in the engine.
        private static bool Gone(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Gone(a) || Gone(b) ? Gone(a) && Gone(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Gone(o);
        public override string ToString() => name + " (" + GetType().Name + ")";

        /// <summary>Takes effect at the end of the frame.</summary>
        public static void Destroy(Object o)
        {
            if (!Gone(o) && !doomed.Contains(o)) doomed.Add(o);
        }

        public static void DestroyImmediate(Object o)
        {
            if (Gone(o)) return;
            if (o is GameObject go) go.Kill();
            else if (o is Component c) { c.gameObject.components.Remove(c); c.destroyed = true; }
            else o.destroyed = true;
        }

        internal static void EndOfFrame()
        {
            var now = doomed.ToArray();
            doomed.Clear();
            foreach (var o in now) DestroyImmediate(o);
            live.RemoveAll(o => o.destroyed);
        }

        public static void DontDestroyOnLoad(Object o) { } // no scene is ever loaded here

        public static T FindObjectOfType<T>() where T : Object =>
            live.OfType<T>().FirstOrDefault(o => !o.destroyed && (!(o is Component c) || c.gameObject.activeInHierarchy));

        /// <summary>Copies a game object with its components and children; references inside the copy point into it.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            // Unity can clone any Object, but here the original must be a GameObject or the cast
            // throws. MemberwiseClone also carries over every field, private unserialized ones
            // included, where Unity copies serialized fields only.
            var map = new Dictionary<Object, Object>();
            var copy = Copy((GameObject)(Object)original, null, map);
            foreach (var c in map.Values.OfType<Component>())
                for (var t = c.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var v = f.GetValue(c);
                        if (v is Object o && map.TryGetValue(o, out var to)) f.SetValue(c, to);
                        else if (v is IList list && f.FieldType.IsGenericType) f.SetValue(c, Activator.CreateInstance(f.FieldType, list));
                    }
            copy.WakeAll();
            return (T)(Object)copy;
        }

        private static GameObject Copy(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer, tag = src.tag };
            go.activeSelf = src.activeSelf;
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (var c in src.components.Where(c => !(c is Transform)))
            {
                var n = (Component)c.MemberwiseClone();
                n.gameObject = go;
                if (n is MonoBehaviour m) m.awoken = m.started = false;
                live.Add(n);
                go.components.Add(n);
                map[c] = n;
            }
            foreach (var child in src.transform.children) Copy(child.gameObject, go.transform, map);
            return go;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // Unlike Unity, no OnEnable or OnDisable is ever called; activation only runs Awake,
            // through WakeAll.
            activeSelf = value;
            if (value) WakeAll();
        }

        /// <summary>Awake runs once a behaviour is on an active object.</summary>
        internal void WakeAll()
        {
            if (!activeInHierarchy) return;
            foreach (var m in components.OfType<MonoBehaviour>().ToArray()) m.Wake();
            foreach (var child in transform.children.ToArray()) child.gameObject.WakeAll();
        }

        internal void Kill()
        {
            foreach (var child in transform.children.ToArray()) child.gameObject.Kill();
            foreach (var c in components) c.destroyed = true;
            transform.SetParent(null, false);
            destroyed = true;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour m && activeInHierarchy) m.Wake();
            return c;
        }

        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(GetComponents<T>());
            foreach (var child in transform.children) child.gameObject.Collect(found, includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        /// <summary>Calls the named method on every behaviour of this object, as the engine delivers messages.</summary>
        public void SendMessage(string methodName, object value)
        {
            // Unity's default SendMessage also reaches a receiver with no parameters and logs an
            // error when no behaviour takes the message; here only one-parameter methods are
            // found, and a missing receiver is skipped without a word.
            foreach (var m in GetComponents<MonoBehaviour>())
                Engine.Find(m.GetType(), methodName, 1)?.Invoke(m, new[] { value });
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // Unity gives primitives a MeshFilter and a collider that fits the shape, such as a
            // SphereCollider or CapsuleCollider for round ones; here each gets only a MeshRenderer
            // and a BoxCollider, and there is no Plane or Quad.
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>().size = type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(1, 2, 1) : Vector3.one;
            return go;
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        internal void Wake()
        {
            if (awoken) return;
            awoken = true;
            Engine.Find(GetType(), "Awake", 0)?.Invoke(this, null);
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentT;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root => parentT == null ? this : parentT.root;
        public int childCount => children.Count;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            localScale = p == null ? scale : Vector3.Scale(scale, Inverse(p.lossyScale));
        }

        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.TransformPoint(localPosition);
            set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }

        public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p) => Vector3.Scale(Inverse(lossyScale), Quaternion.Inverse(rotation) * (p - position));
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        private static Vector3 Inverse(Vector3 s) => new Vector3(1 / s.x, 1 / s.y, 1 / s.z);

        /// <summary>
        /// Unity's Find also accepts a slash-separated path to a deeper child; this one matches
        /// only the name of a direct child.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.parentT)
                if (t == p) return true;
            return false;
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            deltaTime = unscaledDeltaTime = dt;
            time += dt;
            unscaledTime += dt;
            frameCount++;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.OfType<T>().Where(o => !o.destroyed).ToArray();
    }

    /// <summary>The stand-in's frame loop: what the engine does between two frames.</summary>
    public static class Engine
    {
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name, int parameters)
        {
            if (methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                     .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == parameters);
            return methods[(type, name)] = m;
        }

        /// <summary>Runs frames of 1/60 s: Start and Update, then LateUpdate, on every enabled behaviour of an
        /// active object, then the destroys of that frame.</summary>
        public static void Frames(int count)
        {
            for (var i = 0; i < count; i++)
            {
                // Unlike Unity, every frame is exactly 1/60 s and there is no FixedUpdate or
                // physics step between frames.
                Time.Advance(1f / 60f);
                foreach (var b in Running())
                {
                    if (!b.started) { b.started = true; Find(b.GetType(), "Start", 0)?.Invoke(b, null); }
                    if (Runs(b)) Find(b.GetType(), "Update", 0)?.Invoke(b, null);
                }
                foreach (var b in Running()) if (b.started) Find(b.GetType(), "LateUpdate", 0)?.Invoke(b, null);
                Object.EndOfFrame();
            }
        }

        private static bool Runs(MonoBehaviour b) => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy;
        private static IEnumerable<MonoBehaviour> Running() => Object.live.OfType<MonoBehaviour>().Where(Runs).ToArray().Where(Runs);
    }
}
