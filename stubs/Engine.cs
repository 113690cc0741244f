/*
 * A plain stand-in of the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.Networking,
 * UnityEngine.Audio, TMPro). It is no renderer and no audio device: it keeps the objects, their
 * hierarchy, life cycle and data as Unity documents them, so the plug-in's code runs as it does in
 * the game. EngineLoop.Step advances one frame; the host example and the tests drive time with it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        private static int nextInstanceId;
        private readonly int instanceId = ++nextInstanceId;
        internal bool destroyed;

        public string name { get; set; } = string.Empty;

        public int GetInstanceID() => instanceId;

        private static bool IsNull(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => ReferenceEquals(this, other) || (other is Object o && this == o);
        public override int GetHashCode() => instanceId;
        public override string ToString() => name;

        /// <summary>Done at the end of the frame, as in Unity.</summary>
        public static void Destroy(Object obj)
        {
            if (!IsNull(obj)) EngineLoop.PendingDestroys.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go) go.DestroyNow();
            else if (obj is Component c) c.DestroyNow();
            else obj.destroyed = true;
        }

        /// <summary>
        /// Does nothing here; in Unity it keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Clone(original, null, position, rotation);

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().Where(c => c).ToArray();

        private static T Clone<T>(T original, Transform parent, Vector3? position, Quaternion? rotation) where T : Object
        {
            GameObject source = original is Component oc ? oc.gameObject : original as GameObject;
            if (source == null) throw new ArgumentException("Instantiate needs a GameObject or Component");
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyHierarchy(source, map);
            foreach (var pair in map)
                if (pair.Key is Component from) CopySerializedFields(from, (Component)pair.Value, map);
            copy.name = source.name + "(Clone)";
            if (position.HasValue)
            {
                copy.transform.localPosition = position.Value;
                copy.transform.localRotation = rotation.Value;
            }
            if (parent != null) copy.transform.SetParent(parent, false);
            else GameObject.WakeIfActive(copy);
            return (T)map[original];
        }

        private static GameObject CopyHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform.GetType(), source.activeSelf);
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component c in source.components)
            {
                if (c is Transform) continue;
                map[c] = copy.AttachNew(c.GetType());
            }
            foreach (Transform child in source.transform.children)
                CopyHierarchy(child.gameObject, map).transform.AttachTo(copy.transform);
            return copy;
        }

        /// <summary>
        /// Public and [SerializeField] fields are copied; references to objects inside the copied
        /// hierarchy point at their copies, and lists and arrays are copied element by element.
        /// </summary>
        private static void CopySerializedFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Transform) return;
            for (Type t = from.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized || !(f.IsPublic || f.IsDefined(typeof(SerializeField)))) continue;
                    // Every public field is copied, of any type, and a plain class or dictionary
                    // value is shared by reference; Unity copies only fields it can serialize and
                    // gives the clone its own copies of serializable classes.
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o: return map.TryGetValue(o, out Object copy) ? copy : o;
                case Array a:
                    var arr = (Array)a.Clone();
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(Remap(arr.GetValue(i), map), i);
                    return arr;
                case IList list when value.GetType().IsGenericType:
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) newList.Add(Remap(item, map));
                    return newList;
                default: return value;
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool activeSelfFlag = true;

        public Transform transform { get; private set; }
        public GameObject gameObject => this;

        public GameObject(string name) : this(name, typeof(Transform), true) { }

        public GameObject(string name, params Type[] components) : this(name, components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform), true)
        {
            foreach (Type t in components)
                if (t != typeof(Transform) && t != typeof(RectTransform)) AddComponent(t);
        }

        internal GameObject(string name, Type transformType, bool active)
        {
            this.name = name;
            activeSelfFlag = active;
            transform = (Transform)AttachNew(transformType);
            Live.Add(this);
        }

        internal Component AttachNew(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform))
            {
                // A RectTransform replaces the object's Transform and keeps its place.
                var rt = new RectTransform { gameObject = this };
                rt.CopyFrom(transform);
                components[components.IndexOf(transform)] = rt;
                transform = rt;
                return rt;
            }
            Component c = AttachNew(type);
            if (activeInHierarchy) EngineLoop.Wake(c);
            return c;
        }

        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            SelfAndDescendants(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) =>
            SelfAndDescendants(includeInactive).SelectMany(g => g.components.Where(c => !c.destroyed && type.IsInstanceOfType(c))).ToArray();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in transform.children.ToArray())
                foreach (GameObject g in child.gameObject.SelfAndDescendants(includeInactive))
                    yield return g;
        }

        public bool activeSelf => activeSelfFlag;
        public bool activeInHierarchy => activeSelfFlag && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            activeSelfFlag = value;
            // Deactivating calls no OnDisable and activating no OnEnable, where Unity calls both.
            if (value) WakeIfActive(this);
        }

        /// <summary>Awake runs once a component sits on an object that is active in the hierarchy.</summary>
        internal static void WakeIfActive(GameObject root)
        {
            foreach (GameObject g in root.SelfAndDescendants(false))
                foreach (Component c in g.components.ToArray())
                    EngineLoop.Wake(c);
        }

        internal void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in components.ToArray())
                if (!(c is Transform)) c.DestroyNow();
            transform.AttachTo(null);
            transform.destroyed = destroyed = true;
            Live.Remove(this);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<CapsuleCollider>();
            return go;
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Component : Object
    {
        private GameObject owner;
        internal bool awoken;

        public GameObject gameObject { get => owner; internal set => owner = value; }
        public Transform transform => owner.transform;
        public new string name { get => owner.name; set => owner.name = value; }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => owner.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();

        internal void DestroyNow()
        {
            if (destroyed) return;
            if (this is Transform) { owner.DestroyNow(); return; }
            if (awoken) EngineLoop.Invoke(this, "OnDestroy");
            destroyed = true;
            owner.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isActiveAndEnabled => m_Enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.Start(this, routine);
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Routine;
        internal bool Finished;
    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    /// <summary>
    /// The frame loop: one Step moves time, input and playing audio, then runs Update, the
    /// coroutines, OnGUI and the destroys left pending.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<Object> PendingDestroys = new List<Object>();
        private static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// Start, OnEnable, LateUpdate and FixedUpdate are never called, and OnGUI runs once per
        /// frame, where Unity calls it several times per frame, for layout and repaint events.
        /// </summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Time.time += deltaTime;
            Input.BeginFrame();
            List<MonoBehaviour> behaviours = Running();
            // Every AudioSource advances here, even one that is disabled or on an inactive object;
            // Unity stops a source when it or its object is disabled.
            foreach (AudioSource source in GameObject.Live.ToArray().SelectMany(g => g.GetComponents<AudioSource>()))
                source.Advance(deltaTime);
            foreach (MonoBehaviour b in behaviours)
                if (b && b.isActiveAndEnabled) Invoke(b, "Update");
            foreach (Coroutine co in Coroutines.ToArray()) Resume(co);
            Coroutines.RemoveAll(co => co.Finished);
            GUI.LabelsDrawn.Clear();
            foreach (MonoBehaviour b in Running()) Invoke(b, "OnGUI");
            foreach (Object o in PendingDestroys.ToArray()) Object.DestroyImmediate(o);
            PendingDestroys.Clear();
        }

        private static List<MonoBehaviour> Running() =>
            GameObject.Live.ToArray().Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<MonoBehaviour>()).Where(b => b.awoken && b.enabled).ToList();

        internal static void Wake(Component c)
        {
            if (c.awoken || c.destroyed || !(c is MonoBehaviour)) return;
            c.awoken = true;
            Invoke(c, "Awake");
        }

        internal static void Invoke(Component target, string method)
        {
            Type type = target.GetType();
            if (!Methods.TryGetValue((type, method), out MethodInfo m))
            {
                for (Type t = type; m == null && t != null && t != typeof(Component); t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, method)] = m;
            }
            try
            {
                m?.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                // As in Unity, an exception in one script is logged and the frame goes on.
                Console.WriteLine($"[Exception in {type.Name}.{method}] {e.InnerException}");
            }
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { Owner = owner, Routine = routine };
            Coroutines.Add(co);
            Advance(co);
            return co;
        }

        private static void Resume(Coroutine co)
        {
            if (co.Finished) return;
            // Only a destroyed owner ends a coroutine here; Unity also stops a behaviour's
            // coroutines when its object is deactivated.
            if (!co.Owner) { co.Finished = true; return; }
            // Only an AsyncOperation is waited on; any other yielded value resumes at the next
            // frame, as null does in Unity.
            if (co.Routine.Current is AsyncOperation op && !op.isDone) return;
            Advance(co);
        }

        private static void Advance(Coroutine co)
        {
            try
            {
                co.Finished = !co.Routine.MoveNext();
            }
            catch (Exception e)
            {
                co.Finished = true;
                Console.WriteLine($"[Exception in coroutine of {co.Owner.GetType().Name}] {e}");
            }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float time { get; internal set; }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        /// <summary>The key goes down in the next frame, and for that frame only.</summary>
        public static void Press(KeyCode key) => Pressed.Add(key);

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        internal static void BeginFrame()
        {
            Down.Clear();
            Down.UnionWith(Pressed);
            Pressed.Clear();
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9, Equals = 61,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static class Random
    {
        private static readonly System.Random Rng = new System.Random();
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : Rng.Next(minInclusive, maxExclusive);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Exp(float power) => (float)Math.Exp(power);
        public static float Round(float f) => (float)Math.Round(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public override string ToString() => $"({x:F2}, {y:F2})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 back => new Vector3(0f, 0f, -1f);
        public static Vector3 left => new Vector3(-1f, 0f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);

        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
        {
            float sqr = Dot(planeNormal, planeNormal);
            return sqr < 1e-12f ? vector : vector - planeNormal * (Dot(vector, planeNormal) / sqr);
        }

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        private static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            double half = degrees * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
        }

        /// <summary>Unity's order: about Z, then X, then Y.</summary>
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 f = forward.normalized;
            if (f.sqrMagnitude < 1e-10f) return identity;
            Vector3 r = Vector3.Cross(upwards, f).normalized;
            if (r.sqrMagnitude < 1e-10f) r = Vector3.Cross(Math.Abs(f.y) < 0.9f ? Vector3.up : Vector3.right, f).normalized;
            Vector3 u = Vector3.Cross(f, r);
            float trace = r.x + u.y + f.z;
            if (trace > 0f)
            {
                float s = (float)Math.Sqrt(trace + 1f) * 2f;
                return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s);
            }
            if (r.x > u.y && r.x > f.z)
            {
                float s = (float)Math.Sqrt(1f + r.x - u.y - f.z) * 2f;
                return new Quaternion(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            if (u.y > f.z)
            {
                float s = (float)Math.Sqrt(1f + u.y - r.x - f.z) * 2f;
                return new Quaternion((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            float s2 = (float)Math.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new Quaternion((f.x + r.z) / s2, (f.y + u.z) / s2, 0.25f * s2, (r.y - u.x) / s2);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);

        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
        public static Color operator *(Color a, Color b) => new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a * b.a);
        public static Color operator +(Color a, Color b) => new Color(a.r + b.r, a.g + b.g, a.b + b.b, a.a + b.a);
        public static Color operator -(Color a, Color b) => new Color(a.r - b.r, a.g - b.g, a.b - b.b, a.a - b.a);
        public static Color Lerp(Color a, Color b, float t) => a + (b - a) * Mathf.Clamp01(t);

        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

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

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 local) => position + rotation * Vector3.Scale(lossyScale, local);

        public Vector3 InverseTransformPoint(Vector3 world)
        {
            Vector3 s = lossyScale;
            Vector3 v = Quaternion.Inverse(rotation) * (world - position);
            return new Vector3(v.x / s.x, v.y / s.y, v.z / s.z);
        }

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPos = position;
            Quaternion worldRot = rotation;
            AttachTo(newParent);
            if (worldPositionStays)
            {
                position = worldPos;
                rotation = worldRot;
            }
            GameObject.WakeIfActive(gameObject);
        }

        internal void AttachTo(Transform newParent)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }

        internal void CopyFrom(Transform other)
        {
            localPosition = other.localPosition;
            localRotation = other.localRotation;
            localScale = other.localScale;
            Transform p = other.parentTransform;
            other.AttachTo(null);
            AttachTo(p);
            foreach (Transform child in other.children.ToArray()) child.AttachTo(this);
        }

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.gameObject.name == part);
                if (current == null) return null;
            }
            return current;
        }
    }

    public class RectTransform : Transform
    {
        private Vector2 anchored;
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        /// <summary>The pivot's place relative to the anchors' point in the parent's rectangle.</summary>
        public Vector2 anchoredPosition
        {
            get => anchored;
            set
            {
                anchored = value;
                Vector2 anchor = parent is RectTransform p ? p.PointInRect((anchorMin.x + anchorMax.x) / 2f, (anchorMin.y + anchorMax.y) / 2f) : Vector2.zero;
                localPosition = new Vector3(anchor.x + value.x, anchor.y + value.y, localPosition.z);
            }
        }

        public Vector2 size => parent is RectTransform p
            ? new Vector2(sizeDelta.x + p.size.x * (anchorMax.x - anchorMin.x), sizeDelta.y + p.size.y * (anchorMax.y - anchorMin.y))
            : sizeDelta;

        private Vector2 PointInRect(float u, float v) => new Vector2((u - pivot.x) * size.x, (v - pivot.y) * size.y);

        /// <summary>Bottom-left, top-left, top-right, bottom-right, as Unity gives them.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            float[,] uv = { { 0f, 0f }, { 0f, 1f }, { 1f, 1f }, { 1f, 0f } };
            for (int i = 0; i < 4; i++)
            {
                Vector2 p = PointInRect(uv[i, 0], uv[i, 1]);
                corners[i] = TransformPoint(new Vector3(p.x, p.y, 0f));
            }
        }
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>The first enabled camera on an active object.</summary>
        public static Camera main => GameObject.Live.Where(g => g.activeInHierarchy).Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c != null && c.enabled);
    }

    public sealed class Canvas : Behaviour
    {
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                    if (t.gameObject.GetComponent<Canvas>() is Canvas c) root = c;
                return root;
            }
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 unless set; Unity's Screen reports the real window, and its width
        /// and height cannot be set.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class GUI
    {
        /// <summary>The labels drawn in the last frame's OnGUI, for the host to print.</summary>
        public static readonly List<string> LabelsDrawn = new List<string>();

        /// <summary>
        /// Only records the text; nothing is drawn and the position is ignored.
        /// </summary>
        public static void Label(Rect position, string text) => LabelsDrawn.Add(text);
    }

    public static class Resources
    {
        private static readonly Dictionary<string, List<Object>> Folders = new Dictionary<string, List<Object>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Puts an asset under a Resources path, as a build would hold it.</summary>
        public static void Add(string path, Object asset)
        {
            if (!Folders.TryGetValue(path, out var list)) Folders[path] = list = new List<Object>();
            list.Add(asset);
        }

        public static T[] LoadAll<T>(string path) where T : Object =>
            Folders.TryGetValue(path, out var list) ? list.OfType<T>().ToArray() : new T[0];
    }

    // ------------------------------------------------------------------ rendering data

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float intensity = 1f;
        public float range = 10f;
        public Color color = Color.white;
        public LightShadows shadows;
        public int cullingMask = -1;
    }

    public class Collider : Component
    {
        [SerializeField] private bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public sealed class CapsuleCollider : Collider { }

    /// <summary>
    /// Holds data only; no physics moves it here.
    /// </summary>
    public sealed class Rigidbody : Component
    {
        public Vector3 centerOfMass;
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>
        {
            ["Standard"] = new Shader("Standard", "_Color", "_MainTex", "_Glossiness", "_Metallic", "_BumpMap", "_BumpScale", "_EmissionColor", "_EmissionMap"),
        };

        internal readonly HashSet<string> Properties;

        private Shader(string name, params string[] properties)
        {
            this.name = name;
            Properties = new HashSet<string>(properties);
        }

        public bool isSupported => true;

        /// <summary>
        /// Only Standard is known, and any other name gives null, where Unity finds any shader
        /// included in the build.
        /// </summary>
        public static Shader Find(string name) => Known.TryGetValue(name, out Shader s) ? s : null;
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Shader shader { get; set; }

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? string.Empty; }

        public Material(Material source) : this(source.shader)
        {
            name = source.name;
            foreach (var pair in source.values) values[pair.Key] = pair.Value;
            keywords.UnionWith(source.keywords);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public bool HasProperty(string property) => shader != null && shader.Properties.Contains(property);
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public Color GetColor(string property) => values.TryGetValue(property, out object v) && v is Color c ? c : new Color(0f, 0f, 0f, 0f);
        public void SetColor(string property, Color value) => values[property] = value;
        public void SetTexture(string property, Texture2D value) => values[property] = value;
        public void SetFloat(string property, float value) => values[property] = value;
    }

    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private Material[] m_Materials = new Material[0];
        private bool instanced;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool forceRenderingOff { get; set; }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { m_Materials = new[] { value }; instanced = false; }
        }

        /// <summary>The first read gives this renderer its own copies, as in Unity.</summary>
        public Material material
        {
            get => materials.Length > 0 ? m_Materials[0] : null;
            set { m_Materials = new[] { value }; instanced = true; }
        }

        public Material[] materials
        {
            get
            {
                if (!instanced)
                {
                    m_Materials = m_Materials.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
                    instanced = true;
                }
                return (Material[])m_Materials.Clone();
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public Vector3 boundsMin, boundsMax;

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) return;
            boundsMin = boundsMax = vertices[0];
            foreach (Vector3 v in vertices)
            {
                boundsMin = new Vector3(Math.Min(boundsMin.x, v.x), Math.Min(boundsMin.y, v.y), Math.Min(boundsMin.z, v.z));
                boundsMax = new Vector3(Math.Max(boundsMax.x, v.x), Math.Max(boundsMax.y, v.y), Math.Max(boundsMax.z, v.z));
            }
        }
    }

    public sealed class Texture2D : Object
    {
        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        /// <summary>
        /// The format, mip chain and linear flags are ignored, and no pixel data is kept.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
        }

        internal void SetSize(int w, int h)
        {
            width = w;
            height = h;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// The rect and pivot are ignored.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public static class ImageConversion
    {
        /// <summary>Decodes PNG or JPG bytes and gives the texture their size; false for bytes that are no image.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            try
            {
                var image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                // Only the size is kept; Unity also loads the decoded pixels into the texture.
                tex.SetSize(image.Width, image.Height);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    // ------------------------------------------------------------------ audio

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum FFTWindow { Rectangular, Triangle, Hamming, Hanning, Blackman, BlackmanHarris }
    public enum AudioType { UNKNOWN = 0, OGGVORBIS = 14, WAV = 20, MPEG = 13 }

    public static class AudioSettings
    {
        /// <summary>
        /// Fixed at 48000; Unity reports the rate of the output device.
        /// </summary>
        public static int outputSampleRate => 48000;
    }

    public sealed class AudioClip : Object
    {
        /// <summary>Interleaved samples of every channel.</summary>
        internal float[] data;
        public int channels { get; internal set; }
        public int frequency { get; internal set; }
        public int samples => channels == 0 ? 0 : data.Length / channels;
        public float length => frequency == 0 ? 0f : (float)samples / frequency;

        /// <summary>The signal at a time in seconds, the channels mixed down and interpolated; silence outside the clip.</summary>
        internal float MonoAt(double seconds)
        {
            double position = seconds * frequency;
            long index = (long)Math.Floor(position);
            float frac = (float)(position - index);
            return MonoSample(index) * (1f - frac) + MonoSample(index + 1) * frac;
        }

        private float MonoSample(long index)
        {
            if (index < 0 || index >= samples) return 0f;
            float sum = 0f;
            for (int c = 0; c < channels; c++) sum += data[index * channels + c];
            return sum / channels;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private float playTime;
        private bool playing;
        private static double[] cos, sin;

        public AudioClip clip;
        public float volume = 1f;
        public bool loop;
        /// <summary>
        /// Nothing reads this flag, and an AudioSource is never woken here; in Unity a source with
        /// a clip and this flag starts playing when it becomes enabled.
        /// </summary>
        public bool playOnAwake = true;
        public float spatialBlend;
        public AudioRolloffMode rolloffMode;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public float dopplerLevel = 1f;
        public Audio.AudioMixerGroup outputAudioMixerGroup;

        public bool isPlaying => playing;

        public float time
        {
            get => playTime;
            set => playTime = clip == null ? 0f : Mathf.Clamp(value, 0f, clip.length);
        }

        public void Play() => playing = clip != null;

        public void Stop()
        {
            playing = false;
            playTime = 0f;
        }

        /// <summary>Playing audio moves on with each frame and stops at the clip's end.</summary>
        internal void Advance(float deltaTime)
        {
            if (!playing || clip == null) return;
            playTime += deltaTime;
            if (playTime < clip.length) return;
            if (loop) playTime %= Math.Max(clip.length, 1e-3f);
            else Stop();
        }

        /// <summary>
        /// Magnitudes of a plain DFT over 2 × bins samples around the playing position, taken at
        /// the output rate, so bin k stands for k × outputSampleRate / (2 × bins) Hz.
        /// </summary>
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window)
        {
            // The channel argument is ignored, all channels are mixed down, and any array length
            // is accepted; Unity gives the chosen channel and needs a power of two from 64 to
            // 8192.
            Array.Clear(samples, 0, samples.Length);
            if (!playing || clip == null) return;
            int n = samples.Length * 2;
            double rate = AudioSettings.outputSampleRate;
            var x = new double[n];
            double windowSum = 0;
            for (int i = 0; i < n; i++)
            {
                double w = WindowAt(window, i, n);
                windowSum += w;
                x[i] = w * clip.MonoAt(playTime + (i - n / 2) / rate);
            }
            if (cos == null || cos.Length != n)
            {
                cos = new double[n];
                sin = new double[n];
                for (int i = 0; i < n; i++)
                {
                    cos[i] = Math.Cos(2 * Math.PI * i / n);
                    sin[i] = Math.Sin(2 * Math.PI * i / n);
                }
            }
            for (int k = 0; k < samples.Length; k++)
            {
                double re = 0, im = 0;
                for (int i = 0, idx = 0; i < n; i++, idx = (idx + k) % n)
                {
                    re += x[i] * cos[idx];
                    im -= x[i] * sin[idx];
                }
                samples[k] = (float)(2 * Math.Sqrt(re * re + im * im) / windowSum);
            }
        }

        private static double WindowAt(FFTWindow window, int i, int n)
        {
            double p = 2 * Math.PI * i / (n - 1);
            switch (window)
            {
                case FFTWindow.BlackmanHarris: return 0.35875 - 0.48829 * Math.Cos(p) + 0.14128 * Math.Cos(2 * p) - 0.01168 * Math.Cos(3 * p);
                case FFTWindow.Blackman: return 0.42 - 0.5 * Math.Cos(p) + 0.08 * Math.Cos(2 * p);
                case FFTWindow.Hanning: return 0.5 - 0.5 * Math.Cos(p);
                case FFTWindow.Hamming: return 0.54 - 0.46 * Math.Cos(p);
                default: return 1.0;
            }
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public string url { get; }
        public DownloadHandler downloadHandler { get; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        internal UnityWebRequest(string url, DownloadHandler handler)
        {
            this.url = url;
            downloadHandler = handler;
        }

        /// <summary>Reads the file at the file URI; the operation is done when this returns.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Runs at once and reads only local files through a file URI; Unity's request runs in
            // the background and also fetches over HTTP.
            try
            {
                string path = new Uri(url).LocalPath;
                if (!File.Exists(path))
                {
                    result = Result.ConnectionError;
                    error = "Cannot connect to destination host";
                }
                else
                {
                    downloadHandler.Receive(path);
                    result = Result.Success;
                }
            }
            catch (Exception e)
            {
                result = Result.DataProcessingError;
                error = e.Message;
            }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public abstract class DownloadHandler
    {
        internal abstract void Receive(string path);
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        private AudioClip content;
        public bool streamAudio { get; set; }

        /// <summary>Decodes OGG Vorbis with NVorbis.</summary>
        internal override void Receive(string path)
        {
            // Every file is read as OGG Vorbis, whatever AudioType was asked for, and streamAudio
            // is ignored; Unity also decodes WAV and MPEG by that type.
            using (var reader = new NVorbis.VorbisReader(path))
            {
                var data = new List<float>();
                var buffer = new float[reader.SampleRate * reader.Channels];
                int read;
                while ((read = reader.ReadSamples(buffer, 0, buffer.Length)) > 0)
                    data.AddRange(new ArraySegment<float>(buffer, 0, read));
                content = new AudioClip { name = Path.GetFileNameWithoutExtension(path), data = data.ToArray(), channels = reader.Channels, frequency = reader.SampleRate };
            }
        }

        public static AudioClip GetContent(UnityWebRequest request) => (request.downloadHandler as DownloadHandlerAudioClip)?.content;
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, new DownloadHandlerAudioClip());
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => GetComponent<RectTransform>();
    }

    public sealed class RectMask2D : Behaviour { }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Left = 513, Center = 514 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Truncate = 3 }

    public sealed class TMP_FontAsset : Object { }

    public class TMP_Text : Graphic
    {
        public string text = string.Empty;
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36f;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;

        /// <summary>Width from the longest line's length, height from the number of lines.</summary>
        public Vector2 GetPreferredValues(string value)
        {
            // Sizes come from character counts and fontSize alone, where TextMesh Pro measures
            // glyphs from the font asset.
            string[] lines = (value ?? string.Empty).Split('\n');
            return new Vector2(lines.Max(l => l.Length) * fontSize * 0.6f, lines.Length * fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
