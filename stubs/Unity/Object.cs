// Stand-in for Unity's object model (UnityEngine.Object, GameObject, RequireComponent, Component,
// Behaviour, MonoBehaviour, Coroutine, WaitForSeconds, Debug): hierarchy, lifecycle messages,
// coroutines, Instantiate with reference remapping, deferred Destroy, log lines. Only what the plugin
// and the stand-in game call; no renderer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId = 1;
        internal static readonly Dictionary<int, Object> Live = new Dictionary<int, Object>();

        private readonly int _id;
        private string _name;
        internal bool Destroyed;

        public Object()
        {
            _id = _nextId++;
            Live[_id] = this;
        }

        public virtual string name
        {
            get { return _name; }
            set { _name = value; }
        }

        public int GetInstanceID() => _id;

        internal void MarkDestroyed()
        {
            Destroyed = true;
            Live.Remove(_id);
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.Destroyed;
            bool bNull = ReferenceEquals(b, null) || b.Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : (other == null && Destroyed);
        public override int GetHashCode() => _id;
        public override string ToString() => (name ?? string.Empty) + " (" + GetType().FullName + ")";

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            // Unity can also instantiate other Objects, such as ScriptableObjects. Here anything
            // that is neither a GameObject nor a component is refused with an ArgumentException.
            if (source == null) throw new ArgumentException("Only GameObjects and components can be instantiated here.");
            GameObject copy = Cloner.CloneTree(source, parent, worldPositionStays);
            if (original is GameObject) return copy as T;
            return Cloner.LastMap.TryGetValue(original, out Object mapped) ? (T)mapped : null;
        }

        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            Engine.PendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            Engine.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go.transform.root.gameObject.SceneHandle = SceneManagement.SceneManager.DontDestroyHandle;
        }

        public static T FindFirstObjectByType<T>() where T : Object => FindFirstObjectByType<T>(FindObjectsInactive.Exclude);

        public static T FindFirstObjectByType<T>(FindObjectsInactive inactive) where T : Object
        {
            foreach (Object o in Live.Values.OrderBy(x => x.GetInstanceID()))
            {
                if (!(o is T match)) continue;
                GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                if (go == null || go.IsAsset) continue;
                if (inactive == FindObjectsInactive.Exclude && !go.activeInHierarchy) continue;
                return match;
            }
            return null;
        }

    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;
        internal int SceneHandle;
        /// <summary>A prefab or other asset: no lifecycle, kept across scene loads.</summary>
        internal bool IsAsset;

        public GameObject(string name) : this(name, Array.Empty<Type>()) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            SceneHandle = SceneManagement.SceneManager.ActiveHandle;
            bool rect = components != null && Array.IndexOf(components, typeof(RectTransform)) >= 0;
            Component t = rect ? new RectTransform() : new Transform();
            Attach(t);
            if (components == null) return;
            foreach (Type type in components)
                if (type != typeof(Transform) && type != typeof(RectTransform))
                    AddComponent(type);
        }

        /// <summary>Stand-in helper: makes an asset (a prefab) that runs no lifecycle and survives scene loads.</summary>
        public static GameObject CreateAsset(string name, params Type[] components)
        {
            var go = new GameObject(name) { IsAsset = true, SceneHandle = 0 };
            foreach (Type type in components) go.AddComponent(type);
            return go;
        }

        public Transform transform => (Transform)Components[0];
        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (Destroyed) return false;
                for (Transform t = transform; t != null; t = t.parent)
                    if (!t.gameObject._activeSelf) return false;
                return true;
            }
        }

        public SceneManagement.Scene scene => SceneManagement.SceneManager.SceneFor(transform.root.gameObject.SceneHandle);

        internal void Attach(Component c)
        {
            c.GameObjectRef = this;
            c.name = name;
            Components.Add(c);
        }

        public override string name
        {
            get { return base.name; }
            set { base.name = value; }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform) && !(transform is RectTransform))
            {
                var rt = new RectTransform();
                rt.CopyFrom(transform);
                rt.GameObjectRef = this;
                rt.name = name;
                Components[0] = rt;
                return rt;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            RequireComponents(type);
            if (c is MonoBehaviour mb) Lifecycle.Added(mb);
            return c;
        }

        private void RequireComponents(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes<RequireComponent>(true))
                if (GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in Components)
                if (!c.Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponents<T>() => Components.Where(c => !c.Destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> list)
        {
            GameObject go = t.gameObject;
            if (!includeInactive && !go.activeInHierarchy) return;
            list.AddRange(go.GetComponents<T>());
            foreach (Transform child in t.Children.ToArray())
                if (!child.Destroyed) Collect(child, includeInactive, list);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal void SetActiveSilently(bool value) { _activeSelf = value; }

        public void SetActive(bool value)
        {
            if (Destroyed || _activeSelf == value) return;
            bool wasActive = activeInHierarchy;
            _activeSelf = value;
            bool nowActive = activeInHierarchy;
            if (wasActive != nowActive) Lifecycle.ActiveChanged(transform, nowActive);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public class Component : Object
    {
        internal GameObject GameObjectRef;

        public GameObject gameObject => GameObjectRef;
        public Transform transform => GameObjectRef?.transform;

        public override string name
        {
            get { return GameObjectRef != null ? GameObjectRef.name : base.name; }
            set { if (GameObjectRef != null) GameObjectRef.name = value; else base.name = value; }
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && gameObject != null && gameObject.activeInHierarchy && !gameObject.IsAsset)
                    Lifecycle.EnabledChanged(mb, value);
            }
        }

        internal void SetEnabledSilently(bool value) { _enabled = value; }

        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken;
        internal bool Started;
        internal bool EnabledCalled;
        internal readonly List<Coroutine> Routines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) return null;
            if (gameObject == null || !gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            Routines.Add(co);
            Engine.Coroutines.Add(co);
            co.Step();
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.Stop();
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in Routines.ToArray()) co.Stop();
        }

    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour Owner;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal object Waiting;
        internal float WaitUntil;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            _stack.Push(routine);
        }

        internal void Stop()
        {
            Done = true;
            Owner.Routines.Remove(this);
        }

        /// <summary>Ready to resume this frame.</summary>
        internal bool Ready()
        {
            if (Done) return false;
            switch (Waiting)
            {
                case WaitForSeconds w: return Time.time >= WaitUntil;
                case Coroutine other: return other.Done;
                default: return true;
            }
        }

        internal void Step()
        {
            while (!Done)
            {
                if (Owner == null || !Owner.gameObject.activeInHierarchy) { Stop(); return; }
                IEnumerator top = _stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    return;
                }
                if (!more)
                {
                    _stack.Pop();
                    if (_stack.Count == 0) { Stop(); return; }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested) { _stack.Push(nested); continue; }
                Waiting = y;
                if (y is WaitForSeconds w) WaitUntil = Time.time + w.Seconds;
                return;
            }
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }


    /// <summary>Calls the Unity messages (Awake, OnEnable, Start, OnDisable, OnDestroy) by name, as the engine does.</summary>
    internal static class Lifecycle
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string message)
        {
            if (Cache.TryGetValue((type, message), out MethodInfo m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            Cache[(type, message)] = m;
            return m;
        }

        internal static void Send(MonoBehaviour mb, string message)
        {
            MethodInfo m = Find(mb.GetType(), message);
            if (m == null) return;
            try
            {
                m.Invoke(mb, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        internal static void Added(MonoBehaviour mb)
        {
            Engine.Behaviours.Add(mb);
            if (mb.gameObject.IsAsset || !mb.gameObject.activeInHierarchy) return;
            Wake(mb);
        }

        private static void Wake(MonoBehaviour mb)
        {
            if (!mb.Awoken)
            {
                mb.Awoken = true;
                Send(mb, "Awake");
            }
            if (mb.enabled && !mb.EnabledCalled && !mb.Destroyed && mb.gameObject.activeInHierarchy)
            {
                mb.EnabledCalled = true;
                Send(mb, "OnEnable");
            }
        }

        internal static void EnabledChanged(MonoBehaviour mb, bool enabled)
        {
            if (enabled) Wake(mb);
            else Disable(mb);
        }

        internal static void Disable(MonoBehaviour mb)
        {
            if (!mb.EnabledCalled) return;
            mb.EnabledCalled = false;
            Send(mb, "OnDisable");
        }

        internal static void ActiveChanged(Transform root, bool active)
        {
            if (root.gameObject.IsAsset) return;
            var list = new List<MonoBehaviour>(root.gameObject.Components.OfType<MonoBehaviour>());
            foreach (Transform child in root.Children.ToArray()) Gather(child, list, active);
            foreach (MonoBehaviour mb in list)
            {
                if (mb.Destroyed) continue;
                if (active) Wake(mb);
                else
                {
                    Disable(mb);
                    mb.StopAllCoroutines();
                }
            }
        }

        private static void Gather(Transform t, List<MonoBehaviour> list, bool active)
        {
            // Children whose own flag keeps them inactive do not change state.
            if (!t.gameObject.activeSelf) return;
            list.AddRange(t.gameObject.Components.OfType<MonoBehaviour>());
            foreach (Transform child in t.Children.ToArray()) Gather(child, list, active);
        }
    }

    /// <summary>Copies a GameObject tree for Instantiate, pointing references into the copy.</summary>
    internal static class Cloner
    {
        internal static Dictionary<Object, Object> LastMap = new Dictionary<Object, Object>();

        internal static GameObject CloneTree(GameObject source, Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = Shell(source, map);
            copy.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map.ToArray())
                if (pair.Key is Component src && !(src is Transform)) CopyFields(src, (Component)pair.Value, map);
            LastMap = map;
            copy.transform.SetParent(parent, worldPositionStays);
            Engine.Behaviours.AddRange(copy.GetComponentsInChildren<MonoBehaviour>(true));
            if (copy.activeInHierarchy) Lifecycle.ActiveChanged(copy.transform, true);
            return copy;
        }

        private static GameObject Shell(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.SetActiveSilently(source.activeSelf);
            map[source] = go;
            go.transform.CopyFrom(source.transform);
            map[source.transform] = go.transform;
            for (int i = 1; i < source.Components.Count; i++)
            {
                Component sc = source.Components[i];
                if (sc.Destroyed) continue;
                var cc = (Component)Activator.CreateInstance(sc.GetType(), true);
                go.Attach(cc);
                map[sc] = cc;
            }
            foreach (Transform child in source.transform.Children.ToArray())
            {
                if (child.Destroyed) continue;
                GameObject cg = Shell(child.gameObject, map);
                cg.transform.SetParent(go.transform, false);
            }
            return go;
        }

        private static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            for (Type t = src.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Every instance field declared below MonoBehaviour, Behaviour or Component is
                    // copied, including private and [NonSerialized] ones. Unity's Instantiate
                    // copies only serialized fields and leaves the rest at their initial values.
                    // Reference values other than Objects, Object arrays, Object lists and
                    // UnityEvents are shared with the original here, so a List<int> or a plain
                    // class instance is the same object in both. Unity gives the copy its own.
                    f.SetValue(dst, Remap(f.GetValue(src), f.FieldType, map));
                }
            }
            if (src is Behaviour sb) ((Behaviour)dst).SetEnabledSilently(sb.enabled);
        }

        private static object Remap(object value, Type fieldType, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case UnityEventBase ev:
                    return Activator.CreateInstance(ev.GetType(), true);
                case Array arr when typeof(Object).IsAssignableFrom(arr.GetType().GetElementType()):
                    var copy = (Array)arr.Clone();
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), null, map), i);
                    return copy;
                case IList list when value.GetType().IsGenericType && typeof(Object).IsAssignableFrom(value.GetType().GetGenericArguments()[0]):
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) newList.Add(Remap(item, null, map));
                    return newList;
                default:
                    return value;
            }
        }
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.WriteLine("[Error  :   Unity Log] " + message);
        public static void LogException(Exception e) => Console.WriteLine("[Error  :   Unity Log] " + e);
    }
}
