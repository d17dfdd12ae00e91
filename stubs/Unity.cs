// Stand-in for Unity's engine core (UnityEngine.CoreModule): objects and their lifetime, game objects and
// components, transforms, MonoBehaviour messages and coroutines, Time, Application's log callback, math
// values and scene loading. FrameLoop plays the engine's player loop: the example and the tests call Step
// once a frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        internal bool destroyed;
        internal bool keepOnLoad;
        public string name { get; set; } = "";

        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }

        private static bool IsDead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            if (IsDead(a) || IsDead(b)) return IsDead(a) && IsDead(b);
            return ReferenceEquals(a, b) || a.Pointer == b.Pointer;
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsDead(o);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => Pointer.GetHashCode();
        public override string ToString() => name;

        public static void Destroy(Object o) => World.Destroy(o);
        /// <summary>
        /// For a child object or a component, this marks its root to be kept. Unity applies
        /// DontDestroyOnLoad only to root game objects and warns for any other.
        /// </summary>
        public static void DontDestroyOnLoad(Object o)
        {
            if (o is GameObject go) go.transform.Root.gameObject.keepOnLoad = true;
            else if (o is Component c) c.gameObject.transform.Root.gameObject.keepOnLoad = true;
        }

        /// <summary>A deep copy of the object and everything under it, parented under <paramref name="parent"/>.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original is GameObject g ? g : ((Component)(Object)original).gameObject;
            var copy = World.Clone(source, parent);
            if (original is GameObject) return (T)(Object)copy;
            return (T)(Object)copy.GetComponent(original.GetType());
        }
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        /// <summary>The first live object of the type in an active game object, or null.</summary>
        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (var o in World.Live<T>()) return o;
            return null;
        }
        public static T[] FindObjectsOfType<T>() where T : Object => new List<T>(World.Live<T>()).ToArray();

        internal Object CloneShallow() => (Object)MemberwiseClone();
    }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new();
        private bool active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            World.objects.Add(this);
        }

        public Transform transform { get; internal set; }
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only sets the flag. Unity sends OnEnable or OnDisable to the object's behaviours when
        /// its active state changes; this stub sends neither, here or when a behaviour's enabled
        /// changes.
        /// </summary>
        public void SetActive(bool value) => active = value;

        internal void Attach(Component c) { c.gameObject = this; components.Add(c); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            Component c = Create(t);
            if (c is Transform replacement)
            {
                // A RectTransform takes the place of the plain Transform, keeping its place in the tree.
                var old = transform;
                replacement.CopyTreeFrom(old);
                components.Remove(old);
                old.destroyed = true;
                transform = replacement;
            }
            Attach(c);
            // Awake runs here even when the game object is inactive. Unity waits until the object
            // is first active.
            World.Awake(c);
            return c;
        }

        private static Component Create(Type t)
        {
            var withPointer = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(IntPtr) }, null);
            var plain = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (t.Assembly != typeof(GameObject).Assembly && !Il2CppInterop.Runtime.Injection.ClassInjector.IsRegistered(t))
                throw new InvalidOperationException($"Type {t.FullName} isn't registered in IL2CPP (ClassInjector.RegisterTypeInIl2Cpp).");
            if (plain != null) return (Component)plain.Invoke(null);
            if (withPointer != null) return (Component)withPointer.Invoke(new object[] { Il2CppObjectBase.NewPointer() });
            throw new MissingMethodException($"{t.FullName} has no constructor the engine can call.");
        }

        public T GetComponent<T>() where T : Component => (T)GetComponent(typeof(T));
        public Component GetComponent(Type t)
        {
            foreach (var c in components) if (!c.destroyed && t.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive) where T : Component
        {
            foreach (var c in GetComponentsInChildren<T>(includeInactive)) return c;
            return null;
        }
        public T GetComponentInChildren<T>() where T : Component => GetComponentInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found) where T : Component
        {
            if (go.destroyed || (!includeInactive && !go.activeInHierarchy)) return;
            foreach (var c in go.components) if (!c.destroyed && c is T t) found.Add(t);
            foreach (var child in go.transform.children) Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) where T : Component => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
        public bool enabled { get; set; } = true;
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new();
        internal MonoBehaviour owner;
        internal object waiting;
        internal float waitUntil;
        internal bool realtime, done;
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForSecondsRealtime : YieldInstruction { internal readonly float seconds; public WaitForSecondsRealtime(float seconds) { this.seconds = seconds; } }
    public sealed class WaitUntil : YieldInstruction { internal readonly Func<bool> predicate; public WaitUntil(Func<bool> predicate) { this.predicate = predicate; } }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
        internal bool started;

        /// <summary>Runs the routine up to its first yield now, then on later frames, as Unity does.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { owner = this };
            co.stack.Push(routine);
            World.coroutines.Add(co);
            World.Advance(co);
            return co;
        }

        public void StopCoroutine(Coroutine co) { if (co != null) co.done = true; }
    }

    public class Transform : Component
    {
        internal List<Transform> children = new();
        private Transform parentTransform;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public Vector3 position { get; set; }
        internal Transform Root => parentTransform == null ? this : parentTransform.Root;

        public void SetParent(Transform p) => SetParent(p, true);
        /// <summary>
        /// worldPositionStays is ignored and position is left as it was. Unity keeps the local
        /// position when the argument is false, which moves the object in the world.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
        }

        public int GetSiblingIndex() => parentTransform == null ? 0 : parentTransform.children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            // A root transform keeps its place here, whereas Unity reorders root objects within
            // the scene.
            if (parentTransform == null) return;
            var list = parentTransform.children;
            list.Remove(this);
            list.Insert(Math.Clamp(index, 0, list.Count), this);
        }

        internal void CopyTreeFrom(Transform old)
        {
            position = old.position;
            var p = old.parentTransform;
            if (p != null) { int i = p.children.IndexOf(old); p.children[i] = this; parentTransform = p; }
            foreach (var child in old.children) { children.Add(child); child.parentTransform = this; }
            old.children.Clear();
        }

        internal void ClearTree() { children.Clear(); parentTransform = null; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;

        /// <summary>
        /// Only raises the event. Unity also writes each message to its log.
        /// </summary>
        internal static void Report(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
    }

    public static class Debug
    {
        /// <summary>Reports an exception the way the engine reports one its scripts throw.</summary>
        public static void LogException(Exception e)
        {
            var inner = e is TargetInvocationException t && t.InnerException != null ? t.InnerException : e;
            Application.Report(inner.GetType().Name + ": " + inner.Message, inner.StackTrace ?? "", LogType.Exception);
        }
        public static void LogError(object message) => Application.Report(message?.ToString(), Environment.StackTrace, LogType.Error);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    /// <summary>Stand-in for the engine's player loop: one call is one frame of <paramref name="seconds"/>.</summary>
    public static class FrameLoop
    {
        public static void Step(float seconds)
        {
            Time.unscaledDeltaTime = seconds;
            // deltaTime isn't capped by a maximum as Unity's is. realtimeSinceStartup advances by
            // the step's seconds rather than by wall-clock time, so a zero step leaves it
            // unchanged.
            Time.deltaTime = seconds * Time.timeScale;
            Time.unscaledTime += seconds;
            Time.realtimeSinceStartup += seconds;
            Time.time += Time.deltaTime;
            InputSystem.Keyboard.current.NextFrame();
            World.Frame();
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public float magnitude => MathF.Sqrt(x * x + y * y);
        public Vector2 normalized => magnitude > 1e-5f ? new Vector2(x / magnitude, y / magnitude) : zero;
        public static Vector2 operator *(Vector2 v, float f) => new Vector2(v.x * f, v.y * f);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public override string ToString() => $"({x:0.##}, {y:0.##})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1, 1);
    }

    public static class Random
    {
        private static readonly System.Random rng = new();
        public static Vector2 insideUnitCircle
        {
            get
            {
                double angle = rng.NextDouble() * Math.PI * 2, radius = Math.Sqrt(rng.NextDouble());
                return new Vector2((float)(Math.Cos(angle) * radius), (float)(Math.Sin(angle) * radius));
            }
        }
        public static int Range(int minInclusive, int maxExclusive) => rng.Next(minInclusive, maxExclusive);
    }

    /// <summary>Every object in play, the messages the engine sends them, and the frame's order of work.</summary>
    internal static class World
    {
        internal static readonly List<GameObject> objects = new();
        internal static readonly List<Coroutine> coroutines = new();
        private static readonly List<Object> toDestroy = new();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new();

        internal static IEnumerable<T> Live<T>() where T : Object
        {
            foreach (var go in objects.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T g) { yield return g; continue; }
                foreach (var c in go.components.ToArray()) if (!c.destroyed && c is T t) yield return t;
            }
        }

        private static MethodInfo Message(Type t, string name)
        {
            if (messages.TryGetValue((t, name), out var m)) return m;
            for (var k = t; k != null && m == null; k = k.BaseType)
                m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(t, name)] = m;
        }

        /// <summary>Calls one of the engine's messages; what it throws is reported, as Unity does.</summary>
        internal static void Send(Component c, string name)
        {
            var m = Message(c.GetType(), name);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void Awake(Component c) { if (c is MonoBehaviour) Send(c, "Awake"); }

        internal static void Frame()
        {
            foreach (var go in objects.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                foreach (var c in go.components.ToArray())
                {
                    if (c is not MonoBehaviour mb || mb.destroyed || !mb.enabled || !go.activeInHierarchy) continue;
                    if (!mb.started) { mb.started = true; Send(mb, "Start"); }
                    // Only Start and Update are sent here. Unity also sends FixedUpdate and
                    // LateUpdate.
                    Send(mb, "Update");
                }
            }
            foreach (var co in coroutines.ToArray()) Advance(co);
            coroutines.RemoveAll(co => co.done);
            FinishDestroys();
        }

        internal static void Advance(Coroutine co)
        {
            if (co.done) return;
            if (co.owner == null || !co.owner.gameObject.activeInHierarchy) { co.done = true; return; }
            if (!Ready(co)) return;
            co.waiting = null;
            try
            {
                while (co.stack.Count > 0)
                {
                    var top = co.stack.Peek();
                    if (!top.MoveNext()) { co.stack.Pop(); continue; }
                    object y = top.Current;
                    if (y is IEnumerator nested) { co.stack.Push(nested); continue; }
                    co.waiting = y;
                    if (y is WaitForSeconds w) { co.waitUntil = Time.time + w.seconds; co.realtime = false; }
                    else if (y is WaitForSecondsRealtime r) { co.waitUntil = Time.unscaledTime + r.seconds; co.realtime = true; }
                    return;
                }
                co.done = true;
            }
            catch (Exception e) { co.done = true; Debug.LogException(e); }
        }

        private static bool Ready(Coroutine co) => co.waiting switch
        {
            null => true,
            WaitForSeconds => Time.time >= co.waitUntil,
            WaitForSecondsRealtime => Time.unscaledTime >= co.waitUntil,
            WaitUntil u => u.predicate(),
            Coroutine other => other.done,
            _ => true
        };

        internal static void Destroy(Object o)
        {
            if (o is null || o.destroyed) return;
            if (!toDestroy.Contains(o)) toDestroy.Add(o);
        }

        internal static void FinishDestroys()
        {
            while (toDestroy.Count > 0)
            {
                var o = toDestroy[0];
                toDestroy.RemoveAt(0);
                DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (var c in go.components.ToArray()) DestroyNow(c);
                go.destroyed = true;
                go.transform.parent?.children.Remove(go.transform);
                objects.Remove(go);
            }
            else if (o is Component c)
            {
                if (c is MonoBehaviour) Send(c, "OnDestroy");
                c.destroyed = true;
                c.gameObject?.components.Remove(c);
            }
            else o.destroyed = true;
        }

        /// <summary>Loading a scene destroys what the last one held, except what asked to be kept.</summary>
        internal static void UnloadScene()
        {
            foreach (var go in objects.ToArray())
                if (go.transform.parent == null && !go.keepOnLoad) DestroyNow(go);
            FinishDestroys();
        }

        internal static GameObject Clone(GameObject source, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CloneTree(source, map);
            foreach (var made in map.Values) Remap(made, map);
            copy.transform.SetParent(parent, false);
            // Each copied behaviour gets Awake even if its copy is inactive, which Unity defers
            // until the object is active.
            foreach (var made in map.Values) if (made is Component c && !(c is Transform)) Awake(c);
            return copy;
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = (GameObject)source.CloneShallow();
            go.Repoint();
            go.components = new List<Component>();
            map[source] = go;
            objects.Add(go);
            foreach (var c in source.components)
            {
                if (c.destroyed) continue;
                var cc = (Component)c.CloneShallow();
                cc.Repoint();
                if (cc is MonoBehaviour mb) mb.started = false;
                if (cc is Transform t) { t.children = new List<Transform>(); t.ClearTree(); go.transform = t; }
                go.Attach(cc);
                map[c] = cc;
            }
            foreach (var child in source.transform.children)
            {
                var cg = CloneTree(child.gameObject, map);
                cg.transform.SetParent(go.transform, false);
            }
            return go;
        }

        /// <summary>Points a copy's references at the copies of what they pointed to, and copies its events.</summary>
        private static void Remap(Object made, Dictionary<Object, Object> map)
        {
            for (var t = made.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.Name == "components" || f.Name == "children" || f.Name.Contains("parentTransform")) continue;
                    var v = f.GetValue(made);
                    if (v is Object o && map.TryGetValue(o, out var mapped)) f.SetValue(made, mapped);
                    else if (v is Events.UnityEventBase e) f.SetValue(made, e.Copy());
                }
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        private static readonly Dictionary<string, Action> scenes = new();

        /// <summary>What a scene holds when it loads (the game's scenes register here).</summary>
        internal static void Register(string sceneName, Action build) => scenes[sceneName] = build;

        public static string ActiveScene { get; private set; } = "";

        public static void LoadScene(string sceneName)
        {
            // An unknown scene throws here, where Unity logs an error instead. The load also
            // happens at once, whereas Unity completes it in the next frame. Here the old scene's
            // objects are gone and the new ones are built before this call returns.
            if (!scenes.TryGetValue(sceneName, out var build)) throw new ArgumentException($"Scene '{sceneName}' couldn't be loaded.");
            World.UnloadScene();
            ActiveScene = sceneName;
            build();
        }
    }
}
