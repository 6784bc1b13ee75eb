// Stand-in for the Unity engine's object model, messages, time, coroutines and scene loading
// (UnityEngine, UnityEngine.SceneManagement) and TMPro's text. Plain: only what the plug-in and the
// host's part call. Simulation.Run is the stand-in's own call that runs the game loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        public string name { get; set; }

        public int GetInstanceID() => id;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;
        public override string ToString() => name;

        static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        /// <summary>
        /// Destruction happens at once in this stub, including OnDisable and OnDestroy, unlike
        /// Unity, which destroys the object after the current frame's update.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (Dead(o)) return;
            if (o is GameObject go) go.DestroyNow();
            else if (o is Component c) c.DestroyNow();
        }

        public static T[] FindObjectsOfType<T>() => GameObject.All.SelectMany(g => g.components.OfType<T>()).ToArray();

        public static void DontDestroyOnLoad(Object o)
        {
            Transform t = o is GameObject go ? go.transform : (o as Component)?.transform;
            if (t != null) t.root.gameObject.keep = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool keep;
        public readonly Transform transform;
        public int layer;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            All.Add(this);
            transform = (Transform)AddComponent(typeof(Transform));
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            if (c is Collider col) Physics.Colliders.Add(col);
            if (c is Behaviour b)
            {
                Messages.Send(b, "Awake");
                if (!b.destroyed) Messages.Send(b, "OnEnable");
                Simulation.NotStarted.Add(b);
            }
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => transform.GetComponentsInChildren<T>();

        public static GameObject Find(string name) => All.FirstOrDefault(g => g.name == name);

        internal void DestroyNow()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in components.ToArray()) c.DestroyNow();
            transform.parent = null;
            All.Remove(this);
            destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>()
        {
            var found = new List<T>(gameObject.components.OfType<T>());
            foreach (Transform child in transform.children) found.AddRange(child.GetComponentsInChildren<T>());
            return found.ToArray();
        }

        internal void DestroyNow()
        {
            if (destroyed) return;
            if (this is Behaviour b && b.enabled) Messages.Send(b, "OnDisable");
            if (this is Behaviour) Messages.Send(this, "OnDestroy");
            if (this is Collider col) Physics.Colliders.Remove(col);
            gameObject.components.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set { if (value == isEnabled) return; isEnabled = value; Messages.Send(this, value ? "OnEnable" : "OnDisable"); }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { owner = this, routine = routine };
            if (co.Step()) Simulation.Coroutines.Add(co);
            return co;
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentT;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent
        {
            get => parentT;
            // Setting parent here keeps the local position and rotation, so the world pose
            // changes, unlike Unity, which keeps the world pose as SetParent(p, true) does.
            set
            {
                parentT?.children.Remove(this);
                parentT = value;
                parentT?.children.Add(this);
            }
        }
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            parent = p;
            if (worldPositionStays) { position = pos; rotation = rot; }
        }
        public Transform root => parent == null ? this : parent.root;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parent == null ? inParent : parent.TransformPoint(inParent);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = parent == null ? p : parent.InverseTransformPoint(p);
            Vector3 l = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(l.x / localScale.x, l.y / localScale.y, l.z / localScale.z);
        }
        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.parent) if (t == p) return true;
            return false;
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal float resumeAt;

        // Runs the routine up to its next yield; false once it has ended.
        internal bool Step()
        {
            if (!routine.MoveNext()) return false;
            // Any other yielded value, even another Coroutine or an AsyncOperation, resumes on the
            // next frame in this stub, unlike Unity, which waits for a yielded coroutine to
            // finish.
            if (routine.Current is WaitForSeconds w) resumeAt = Time.time + w.seconds;
            return true;
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; } = true;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// deltaTime is always the fixed step in this stub, unlike Unity, where it is the real
        /// frame time during Update.
        /// </summary>
        public static float deltaTime => fixedDeltaTime;
        public static float fixedDeltaTime => 0.02f;
        public static float timeSinceLevelLoad => time - Simulation.LevelLoadTime;
    }

    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> Found = new Dictionary<(Type, string), MethodInfo>();

        internal static void Send(Component target, string message)
        {
            var key = (target.GetType(), message);
            if (!Found.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = key.Item1; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Found[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[exception] " + message + " on " + target.name + ": " + e.InnerException); }
        }
    }

    // The stand-in's game loop: each frame is one fixed step of 0.02 s.
    public static class Simulation
    {
        internal static readonly List<Behaviour> NotStarted = new List<Behaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static float LevelLoadTime;

        static IEnumerable<Behaviour> Live() =>
            GameObject.All.ToArray().SelectMany(g => g.components.OfType<Behaviour>().ToArray());

        public static void Run(float seconds)
        {
            for (int frames = Mathf.RoundToInt(seconds / Time.fixedDeltaTime); frames > 0; frames--) Frame();
        }

        static void Frame()
        {
            Time.time += Time.fixedDeltaTime;
            foreach (Behaviour b in NotStarted.ToArray())
            {
                if (b.destroyed || !b.enabled) continue;
                NotStarted.Remove(b);
                Messages.Send(b, "Start");
            }
            foreach (Behaviour b in Live()) if (!b.destroyed && b.enabled) Messages.Send(b, "FixedUpdate");
            Physics.Step();
            foreach (Behaviour b in Live()) if (!b.destroyed && b.enabled) Messages.Send(b, "Update");
            foreach (Coroutine co in Coroutines.ToArray())
            {
                if (co.owner == null) { Coroutines.Remove(co); continue; }
                if (Time.time < co.resumeAt) continue;
                if (!co.Step()) Coroutines.Remove(co);
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    public struct Scene { public string name; }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        // Destroys what is not kept across loads, restarts the level clock and raises sceneLoaded.
        public static void LoadScene(string sceneName)
        {
            // The load completes at once, within this call, unlike Unity, where
            // SceneManager.LoadScene completes in the next frame.
            foreach (GameObject g in GameObject.All.ToArray()) if (!g.keep && g.transform.parent == null) Object.Destroy(g);
            Simulation.LevelLoadTime = Time.time;
            sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
        }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour { public string text = ""; }
    public class TextMeshProUGUI : TMP_Text { }
}
