// Stand-in for the Unity engine: objects, GameObjects, components, behaviours, coroutines and
// the frame loop, written from what the client calls. It is not Unity and draws nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Only two flag values exist in this stub, where Unity's HideFlags has many more that can be
    /// combined.
    /// </summary>
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        internal bool destroyed;
        private string objectName;
        public HideFlags hideFlags { get; set; }

        public virtual string name { get => objectName; set => objectName = value; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        /// <summary>
        /// Gives the bare name in this stub, while Unity's Object.ToString adds the type in
        /// parentheses after the name.
        /// </summary>
        public override string ToString() => name;

        public static void Destroy(Object o)
        {
            if (o is null || o.destroyed) return;
            World.pendingDestroy.Add(o);
        }

        public static void DestroyImmediate(Object o) => World.DestroyNow(o);
        /// <summary>
        /// Does nothing in this stub, whereas Unity moves the object into a scene that is kept
        /// across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T FindAnyObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude).FirstOrDefault();

        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive) where T : Object
        {
            var found = new List<T>();
            foreach (var go in World.AllGameObjects())
            {
                if (inactive == FindObjectsInactive.Exclude && !go.activeInHierarchy) continue;
                if (typeof(GameObject) == typeof(T)) { found.Add(go as T); continue; }
                foreach (var c in go.components) if (c is T t && !c.destroyed) found.Add(t);
            }
            return found.ToArray();
        }

        /// <summary>
        /// The sort mode is ignored in this stub, so results come in hierarchy walk order, unlike
        /// Unity, which orders them by instance ID when that mode is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(inactive);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Always throws in this stub, unlike Unity, which clones the original and parents the
            // copy under the given transform.
            throw new NotSupportedException("The engine stand-in does not clone prefabs.");
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            // Every GameObject in this stub starts with a RectTransform, where Unity gives a new
            // GameObject a plain Transform.
            var rect = new RectTransform();
            rect.attachedObject = this;
            components.Add(rect);
            World.roots.Add(rect);
        }

        public GameObject(string name, params Type[] types) : this(name)
        {
            foreach (var type in types) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            World.Sync(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return transform;
            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (require.type != null && GetComponent(require.type) == null) AddComponent(require.type);
            }
            if (type.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(type) != null) return null;
            var component = (Component)Activator.CreateInstance(type, true);
            component.attachedObject = this;
            components.Add(component);
            World.Sync(component);
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            foreach (var t in transform.Walk())
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                foreach (var c in t.gameObject.components) if (!c.destroyed && c is T match) found.Add(match);
            }
            return found.ToArray();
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
    }

    public class Component : Object
    {
        internal GameObject attachedObject;
        public GameObject gameObject => attachedObject;
        public Transform transform => attachedObject.transform;
        public override string name { get => attachedObject.name; set => attachedObject.name = value; }
        public T GetComponent<T>() => attachedObject.GetComponent<T>();
        public Component GetComponent(Type type) => attachedObject.GetComponent(type);
        public T GetComponentInChildren<T>() => attachedObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => attachedObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => attachedObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => attachedObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => attachedObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;
        internal bool awoken, enableCalled, started;

        public bool enabled
        {
            get => isEnabled;
            set { if (isEnabled == value) return; isEnabled = value; World.Sync(this); }
        }

        public bool isActiveAndEnabled => !destroyed && isEnabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(this, routine);
            World.coroutines.Add(coroutine);
            World.Step(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine coroutine)
        {
            if (coroutine != null) coroutine.done = true;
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
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitingOn;
        internal float waitUntil;
        internal int waitFrame;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        /// <summary>
        /// A handler added after Finish has run is never called in this stub, unlike Unity, which
        /// calls a handler registered after completion at once.
        /// </summary>
        public event Action<AsyncOperation> completed;

        internal void Finish()
        {
            isDone = true;
            completed?.Invoke(this);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type type;
        public RequireComponent(Type type) { this.type = type; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HeaderAttribute : Attribute
    {
        /// <summary>
        /// The header text is dropped in this stub, unlike Unity, whose attribute keeps it in a
        /// public header field.
        /// </summary>
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class MinAttribute : Attribute
    {
        /// <summary>
        /// The minimum is dropped in this stub, unlike Unity, whose attribute keeps it in a public
        /// min field.
        /// </summary>
        public MinAttribute(float min) { }
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        /// <summary>
        /// The load type is ignored in this stub, while Unity uses it to run the method before or
        /// after the first scene loads.
        /// </summary>
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { }
    }

    /// <summary>
    /// The stand-in's one world: every GameObject, the frame loop, coroutines, deferred destroys
    /// and work handed to the main thread. The host (stubs/Player) and the tests drive it.
    /// </summary>
    public static class World
    {
        internal static readonly List<Transform> roots = new List<Transform>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly Queue<Action> mainThread = new Queue<Action>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Exceptions thrown by the client's messages and coroutines, as Unity logs them.</summary>
        public static readonly List<Exception> Errors = new List<Exception>();
        public static bool QuitRequested { get; internal set; }
        public static event Action BeforeFrame;

        public static void Reset()
        {
            foreach (var root in roots.ToList()) DestroyNow(root.gameObject);
            roots.Clear();
            coroutines.Clear();
            pendingDestroy.Clear();
            lock (mainThread) mainThread.Clear();
            Errors.Clear();
            QuitRequested = false;
            EventSystems.PointerInput.Reset();
            Time.Reset();
            Screen.Reset();
            PlayerPrefs.Reset();
            SceneManagement.SceneManager.Reset();
            EventSystems.EventSystem.current = null;
            InputSystem.Keyboard.current = new InputSystem.Keyboard();
            InputSystem.Mouse.current = new InputSystem.Mouse();
            GUIUtility.systemCopyBuffer = string.Empty;
        }

        /// <summary>
        /// Runs every marked static method in one pass, whenever the host calls it, whatever load
        /// type was given, unlike Unity, which runs BeforeSceneLoad methods before the first scene
        /// loads and AfterSceneLoad methods after it.
        /// </summary>
        public static void RunInitializeOnLoadMethods(Assembly assembly)
        {
            foreach (var type in assembly.GetTypes())
            {
                foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false)) Invoke(() => method.Invoke(null, null));
                }
            }
        }

        /// <summary>Queues work for the main thread; it runs at the start of the next frame.</summary>
        public static void Post(Action action)
        {
            lock (mainThread) mainThread.Enqueue(action);
        }

        /// <summary>Runs one frame of the given length in seconds.</summary>
        public static void Tick(float deltaTime)
        {
            Time.Advance(deltaTime);
            InputSystem.LowLevel.InputState.BeginFrame();
            BeforeFrame?.Invoke();
            while (true)
            {
                Action action;
                lock (mainThread)
                {
                    if (mainThread.Count == 0) break;
                    action = mainThread.Dequeue();
                }
                Invoke(action);
            }
            foreach (var b in Behaviours().Where(b => !b.started && b.isActiveAndEnabled).ToList())
            {
                b.started = true;
                var result = Call(b, "Start");
                if (result is IEnumerator routine && b is MonoBehaviour mb && mb.isActiveAndEnabled) mb.StartCoroutine(routine);
            }
            foreach (var b in Behaviours().Where(b => b.started).ToList()) if (b.isActiveAndEnabled) Call(b, "Update");
            foreach (var c in coroutines.ToList()) Step(c);
            coroutines.RemoveAll(c => c.done);
            foreach (var b in Behaviours().Where(b => b.started).ToList()) if (b.isActiveAndEnabled) Call(b, "LateUpdate");
            foreach (var o in pendingDestroy.ToList()) DestroyNow(o);
            pendingDestroy.Clear();
            InputSystem.LowLevel.InputState.EndFrame();
        }

        internal static IEnumerable<GameObject> AllGameObjects()
        {
            foreach (var root in roots.ToList())
                foreach (var t in root.Walk()) if (!t.gameObject.destroyed) yield return t.gameObject;
        }

        private static IEnumerable<Behaviour> Behaviours()
        {
            foreach (var go in AllGameObjects())
                foreach (var c in go.components.ToList()) if (c is Behaviour b && !b.destroyed) yield return b;
        }

        internal static void Sync(Component component)
        {
            if (component is Behaviour b) SyncBehaviour(b);
        }

        internal static void Sync(GameObject root)
        {
            foreach (var t in root.transform.Walk().ToList())
                foreach (var c in t.gameObject.components.ToList()) if (c is Behaviour b) SyncBehaviour(b);
        }

        private static void SyncBehaviour(Behaviour b)
        {
            if (b.destroyed) return;
            if (!b.awoken && b.gameObject.activeInHierarchy)
            {
                b.awoken = true;
                Call(b, "Awake");
            }
            bool want = b.awoken && b.isActiveAndEnabled;
            if (want && !b.enableCalled)
            {
                b.enableCalled = true;
                Call(b, "OnEnable");
            }
            else if (!want && b.enableCalled)
            {
                b.enableCalled = false;
                Call(b, "OnDisable");
            }
        }

        internal static void DestroyNow(Object o, bool sendMessages = true)
        {
            if (o is null || o.destroyed) return;
            if (o is Transform t) o = t.gameObject;
            if (o is GameObject go)
            {
                // As in Unity, the object is deactivated first, so OnDestroy runs on an inactive
                // object and can start no coroutine.
                go.SetActive(false);
                foreach (var child in go.transform.Walk().Reverse().ToList())
                {
                    foreach (var c in child.gameObject.components.ToList()) DestroyComponent(c, sendMessages);
                    child.gameObject.destroyed = true;
                }
                go.transform.Detach();
                return;
            }
            if (o is Component component)
            {
                DestroyComponent(component, sendMessages);
                component.gameObject.components.Remove(component);
            }
        }

        private static void DestroyComponent(Component c, bool sendMessages)
        {
            if (c.destroyed) return;
            if (sendMessages && c is Behaviour b)
            {
                if (b.enableCalled) { b.enableCalled = false; Call(b, "OnDisable"); }
                if (b.awoken) Call(b, "OnDestroy");
            }
            c.destroyed = true;
        }

        internal static object Call(Behaviour target, string message)
        {
            var type = target.GetType();
            if (!messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; t != null && method == null && t != typeof(Behaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method == null) return null;
            object result = null;
            Invoke(() => result = method.Invoke(target, null));
            return result;
        }

        private static void Invoke(Action action)
        {
            try { action(); }
            catch (Exception e)
            {
                var inner = e is TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : e;
                Errors.Add(inner);
                Debug.LogException(inner);
            }
        }

        internal static void Step(Coroutine c)
        {
            try { StepInner(c); }
            catch (Exception e)
            {
                c.done = true;
                Errors.Add(e);
                Debug.LogException(e);
            }
        }

        private static void StepInner(Coroutine c)
        {
            while (!c.done)
            {
                if (c.owner == null || !c.owner.gameObject.activeInHierarchy) { c.done = true; return; }
                switch (c.waitingOn)
                {
                    case WaitForSeconds _ when Time.time < c.waitUntil: return;
                    case Coroutine inner when !inner.done: return;
                    case AsyncOperation op when !op.isDone: return;
                    case FrameWait _ when Time.frameCount <= c.waitFrame: return;
                }
                c.waitingOn = null;
                var top = c.stack.Peek();
                if (!top.MoveNext())
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0) c.done = true;
                    continue;
                }
                var current = top.Current;
                switch (current)
                {
                    case null:
                        c.waitingOn = FrameWait.Instance;
                        c.waitFrame = Time.frameCount;
                        return;
                    case WaitForSeconds wait:
                        c.waitingOn = wait;
                        c.waitUntil = Time.time + wait.seconds;
                        return;
                    case IEnumerator nested:
                        c.stack.Push(nested);
                        break;
                    default:
                        c.waitingOn = current is YieldInstruction ? current : FrameWait.Instance;
                        c.waitFrame = Time.frameCount;
                        break;
                }
            }
        }

        private sealed class FrameWait
        {
            internal static readonly FrameWait Instance = new FrameWait();
        }
    }
}
