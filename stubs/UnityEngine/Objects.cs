// Stand-in for the Unity engine: the object model (Object, GameObject, components, Transform hierarchy,
// ScriptableObject), coroutine yield instructions and the attributes the app uses. No renderer, no physics.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum RuntimeInitializeLoadType
    {
        AfterSceneLoad = 0,
        BeforeSceneLoad = 1
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() : this(RuntimeInitializeLoadType.AfterSceneLoad) { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
        public RuntimeInitializeLoadType loadType { get; set; }
    }

    /// <summary>Marks a non-public field for JsonUtility (and Unity's serializer).</summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        private string _name = "";
        internal bool _destroyed;
        internal bool _destroyQueued;

        public string name { get => GetName(); set => SetName(value); }
        /// <summary>
        /// In this stub, hideFlags is only stored and nothing reads it, so setting it changes
        /// nothing. In Unity the flags affect hierarchy and inspector display, saving and
        /// unloading.
        /// </summary>
        public HideFlags hideFlags { get; set; }

        internal virtual string GetName() => _name;
        internal virtual void SetName(string value) => _name = value ?? "";

        /// <summary>Destroys the object at the end of the current frame.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj._destroyed || obj._destroyQueued) return;
            obj._destroyQueued = true;
            World.DestroyQueue.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj._destroyed) return;
            World.DestroyNow(obj);
        }

        /// <summary>There are no scene loads in the stand-in, so every root object already survives; as in Unity,
        /// a non-root object is refused with a warning.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            Transform t = target is GameObject g ? g.transform : target is Component c ? c.transform : null;
            if (t != null && t.parent != null)
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
        }

        /// <summary>First live component of type T on an active GameObject (or a live GameObject when T is GameObject).</summary>
        public static T FindAnyObjectByType<T>() where T : Object
        {
            foreach (var go in World.GameObjects)
            {
                if (go._destroyed || !go.activeInHierarchy) continue;
                if (go is T self) return self;
                foreach (var c in go._components)
                    if (!c._destroyed && c is T found) return found;
            }
            return null;
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = x is null || x._destroyed, yNull = y is null || y._destroyed;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !(exists is null) && !exists._destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && _destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name + " (" + GetType().FullName + ")";
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform._gameObject = this;
            _components.Add(transform);
            World.GameObjects.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                    if (!t.gameObject._activeSelf) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            // Calling SetActive on a destroyed GameObject just returns in this stub, whereas Unity
            // throws a MissingReferenceException for a call on a destroyed object.
            if (_activeSelf == value || _destroyed) return;
            bool before = activeInHierarchy;
            _activeSelf = value;
            bool after = activeInHierarchy;
            if (before != after) World.PropagateActivation(this, after);
        }

        public T AddComponent<T>() where T : Component
        {
            // Nothing here stops a second Transform from being created and added to the same
            // GameObject, while Unity never lets a GameObject hold more than one Transform.
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component._gameObject = this;
            _components.Add(component);
            if (component is MonoBehaviour mb) World.Behaviours.Add(mb);
            if (activeInHierarchy) World.Activate(component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (var c in _components)
                if (!c._destroyed && c is T found) return found;
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            if (includeInactive || activeInHierarchy) Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            foreach (var c in go._components)
                if (!c._destroyed && c is T item) found.Add(item);
            foreach (var child in go.transform._children.ToArray())
                if (includeInactive || child.gameObject._activeSelf) Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;

        internal override string GetName() => _gameObject.name;
        internal override void SetName(string value) => _gameObject.name = value;

        public T GetComponent<T>() => _gameObject.GetComponent<T>();

        public bool TryGetComponent<T>(out T component)
        {
            component = _gameObject.GetComponent<T>();
            return component != null;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        internal bool _awoken;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (_destroyed || !_awoken || !_gameObject.activeInHierarchy || !(this is MonoBehaviour mb)) return;
                if (value) { World.Send(mb, "OnEnable"); World.QueueStart(mb); }
                else World.Send(mb, "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _started;

        /// <summary>Runs the routine's first step now and the rest on the player loop.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return Coroutines.Start(this, routine);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type) => World.CreateScriptable(type, true);
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour _owner;
        internal readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal object _wait;
        internal double _waitUntil;
        internal int _lastStepFrame = -1;
        internal bool _done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _stack.Push(routine);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float _seconds;
        public WaitForSeconds(float seconds) { _seconds = seconds; }
    }

    /// <summary>
    /// This stub's WaitForSecondsRealtime is a plain class that holds only the wait time, with no
    /// keepWaiting and no countdown. Unity's version derives from CustomYieldInstruction and tracks
    /// its end time itself.
    /// </summary>
    public class WaitForSecondsRealtime
    {
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public float waitTime { get; set; }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> _children = new List<Transform>();
        private Transform _parent;
        private Vector3 _localPosition = Vector3.zero;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        internal Transform() { }

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }

        /// <summary>Degrees in [0, 360), in the engine's order (Z, then X, then Y).</summary>
        public Vector3 localEulerAngles
        {
            get => EulerAngles(_localRotation);
            set => _localRotation = Quaternion.Euler(value);
        }

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(_localPosition, _localRotation, _localScale);
                return _parent == null ? local : _parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        /// <summary>Turns the forward axis toward the point, keeping world up as up.</summary>
        public void LookAt(Vector3 worldPosition)
        {
            Vector3 direction = worldPosition - position;
            if (direction.sqrMagnitude < 1e-12f) return;
            rotation = Quaternion.LookRotation(direction, Vector3.up);
        }

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            // In this stub, nothing stops a transform from being parented under itself or under
            // one of its own descendants, whereas Unity refuses such a parent.
            if (parent == _parent) return;
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = LossyScale();
            bool wasActive = gameObject.activeInHierarchy;
            _parent?._children.Remove(this);
            _parent = parent;
            _parent?._children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 parentScale = _parent == null ? Vector3.one : _parent.LossyScale();
                _localScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
            }
            bool isActive = gameObject.activeInHierarchy;
            if (wasActive != isActive) World.PropagateActivation(gameObject, isActive);
        }

        /// <summary>Finds a child by name; a path "a/b" descends through the hierarchy.</summary>
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var child in current._children)
                    if (!child._destroyed && child.name == part) { next = child; break; }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t._parent)
                if (t == parent) return true;
            return false;
        }

        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();

        internal void DetachFromParent()
        {
            _parent?._children.Remove(this);
            _parent = null;
        }

        private Vector3 LossyScale()
        {
            Vector3 scale = _localScale;
            for (Transform t = _parent; t != null; t = t._parent)
                scale = Vector3.Scale(scale, t._localScale);
            return scale;
        }

        private static float Divide(float a, float b) => b == 0f ? a : a / b;

        /// <summary>Inverts Quaternion.Euler (q = qY * qX * qZ) through the rotation matrix.</summary>
        private static Vector3 EulerAngles(Quaternion q)
        {
            double n = Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            if (n == 0) return Vector3.zero;
            double x = q.x / n, y = q.y / n, z = q.z / n, w = q.w / n;
            double m02 = 2 * (x * z + w * y), m12 = 2 * (y * z - w * x), m22 = 1 - 2 * (x * x + y * y);
            double m10 = 2 * (x * y + w * z), m11 = 1 - 2 * (x * x + z * z), m00 = 1 - 2 * (y * y + z * z), m20 = 2 * (x * z - w * y);
            double ax = Math.Asin(Math.Clamp(-m12, -1.0, 1.0)), ay, az;
            if (Math.Abs(m12) < 0.9999999)
            {
                ay = Math.Atan2(m02, m22);
                az = Math.Atan2(m10, m11);
            }
            else
            {
                ay = Math.Atan2(-m20, m00);
                az = 0;
            }
            return new Vector3(Degrees(ax), Degrees(ay), Degrees(az));
        }

        private static float Degrees(double radians)
        {
            double d = radians * 180.0 / Math.PI % 360.0;
            return (float)((d < 0 ? d + 360.0 : d) + 0.0);
        }
    }

    /// <summary>The world: every live GameObject, MonoBehaviour and ScriptableObject, and the messages sent to them.</summary>
    internal static class World
    {
        internal static readonly List<GameObject> GameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<MonoBehaviour> PendingStart = new List<MonoBehaviour>();
        internal static readonly List<Object> DestroyQueue = new List<Object>();
        internal static readonly List<ScriptableObject> Scriptables = new List<ScriptableObject>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo FindMessage(Type type, string message)
        {
            if (Messages.TryGetValue((type, message), out var found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != message || m.IsGenericMethodDefinition) continue;
                    if (m.GetParameters().Length != 0) continue;
                    found = m;
                    break;
                }
                if (found != null) break;
            }
            Messages[(type, message)] = found;
            return found;
        }

        /// <summary>Calls the named message on the object if its class declares it; an exception is logged.</summary>
        internal static object Send(Object target, string message)
        {
            var method = FindMessage(target.GetType(), message);
            if (method == null) return null;
            try
            {
                return method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return null;
            }
        }

        internal static void QueueStart(MonoBehaviour mb)
        {
            if (!mb._started && !PendingStart.Contains(mb)) PendingStart.Add(mb);
        }

        internal static void Activate(Component c)
        {
            if (!(c is MonoBehaviour mb) || mb._destroyed) return;
            if (!mb._awoken)
            {
                mb._awoken = true;
                Send(mb, "Awake");
                if (mb._destroyed || !mb._gameObject.activeInHierarchy) return;
            }
            if (mb.enabled)
            {
                Send(mb, "OnEnable");
                QueueStart(mb);
            }
        }

        private static void Deactivate(Component c)
        {
            if (!(c is MonoBehaviour mb) || mb._destroyed) return;
            Coroutines.StopAll(mb);
            if (mb._awoken && mb.enabled) Send(mb, "OnDisable");
        }

        /// <summary>Sends Awake/OnEnable or OnDisable through the part of the subtree whose own active flags are set.</summary>
        internal static void PropagateActivation(GameObject go, bool active)
        {
            foreach (var c in go._components.ToArray())
            {
                if (go.activeInHierarchy != active) return;
                if (active) Activate(c); else Deactivate(c);
            }
            foreach (var child in go.transform._children.ToArray())
                if (child.gameObject.activeSelf && !child._destroyed) PropagateActivation(child.gameObject, active);
        }

        internal static ScriptableObject CreateScriptable(Type type, bool sendMessages)
        {
            if (!typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
                throw new ArgumentException("Cannot create an instance of " + type.FullName + ": it is not a concrete ScriptableObject.");
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            Scriptables.Add(instance);
            if (sendMessages) AwakeScriptable(instance);
            return instance;
        }

        internal static void AwakeScriptable(ScriptableObject instance)
        {
            Send(instance, "Awake");
            if (!instance._destroyed) Send(instance, "OnEnable");
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj._destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    bool active = go.activeInHierarchy;
                    foreach (var child in go.transform._children.ToArray()) DestroyNow(child.gameObject);
                    foreach (var c in go._components.ToArray())
                        if (c is MonoBehaviour mb) DestroyBehaviour(mb, active);
                    foreach (var c in go._components) c._destroyed = true;
                    go._components.Clear();
                    go.transform.DetachFromParent();
                    go._destroyed = true;
                    GameObjects.Remove(go);
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    return;
                case Component component:
                    if (component is MonoBehaviour behaviour) DestroyBehaviour(behaviour, behaviour._gameObject.activeInHierarchy);
                    component._gameObject._components.Remove(component);
                    component._destroyed = true;
                    break;
                case ScriptableObject so:
                    Send(so, "OnDisable");
                    Send(so, "OnDestroy");
                    so._destroyed = true;
                    Scriptables.Remove(so);
                    break;
                default:
                    obj._destroyed = true;
                    break;
            }
        }

        private static void DestroyBehaviour(MonoBehaviour mb, bool active)
        {
            Coroutines.StopAll(mb);
            if (active && mb._awoken && mb.enabled) Send(mb, "OnDisable");
            if (mb._awoken) Send(mb, "OnDestroy");
            mb._destroyed = true;
            Behaviours.Remove(mb);
            PendingStart.Remove(mb);
        }

        /// <summary>Destroys what Destroy queued during the frame.</summary>
        internal static void FlushDestroyQueue()
        {
            while (DestroyQueue.Count > 0)
            {
                var batch = DestroyQueue.ToArray();
                DestroyQueue.Clear();
                foreach (var obj in batch)
                {
                    obj._destroyQueued = false;
                    DestroyNow(obj);
                }
            }
        }

        /// <summary>Destroys every live object and forgets them all.</summary>
        internal static void Clear()
        {
            foreach (var go in GameObjects.ToArray())
                if (!go._destroyed && go.transform.parent == null) DestroyNow(go);
            foreach (var go in GameObjects.ToArray()) DestroyNow(go);
            foreach (var so in Scriptables.ToArray()) DestroyNow(so);
            GameObjects.Clear();
            Behaviours.Clear();
            PendingStart.Clear();
            DestroyQueue.Clear();
            Scriptables.Clear();
        }
    }
}
