// Stand-in for the Unity engine (UnityEngine.dll): a plain replacement of the objects, components and
// frame loop that src/ uses. No rendering, physics or scenes; a host (example/, tests/) drives the frames
// through EngineLoop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine.AI;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public enum PrimitiveType { Sphere, Capsule }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) => this.order = order;

        public int order { get; }
    }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool destroyed;

        public string name { get; set; } = string.Empty;
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            var aNull = a is null || a.destroyed;
            var bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => _id;

        /// <summary>
        /// Destruction here takes effect at once, with OnDestroy called and the object detached
        /// from its parent. Unity's Destroy waits until after the current frame's Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            switch (obj)
            {
                case GameObject gameObject:
                    gameObject.transform.SetParent(null, true);
                    gameObject.MarkDestroyed();
                    break;
                case Component component:
                    component.gameObject.components.Remove(component);
                    component.Release();
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var gameObject = target as GameObject ?? ((Component)target).gameObject;
            gameObject.transform.root.gameObject.keptOnLoad = true;
        }

        // Copies a hierarchy as Unity does: fields copied, references inside the hierarchy pointed at the
        // copies, UnityEvents made anew without runtime listeners; the copy stands at the root and wakes.
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CloneTree(original, null, map);
            copy.name = original.name + "(Clone)";
            foreach (var pair in map)
            {
                if (pair.Key is Component source && source is not Transform)
                {
                    CopyFields(source, (Component)pair.Value, map);
                }
            }

            copy.transform.position = position;
            copy.transform.rotation = rotation;
            if (copy.activeSelf)
            {
                copy.Wake();
            }

            return copy;
        }

        private static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.activeSelf) { layer = source.layer, tag = source.tag, hideFlags = source.hideFlags };
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (var component in source.components.Where(c => c is not Transform))
            {
                map[component] = copy.Attach((Component)Activator.CreateInstance(component.GetType(), true));
            }

            foreach (Transform child in source.transform)
            {
                CloneTree(child.gameObject, copy.transform, map);
            }

            return copy;
        }

        private static void CopyFields(Component source, Component copy, Dictionary<Object, Object> map)
        {
            // Every instance field is copied, private and unserialized ones too. Unity's
            // Instantiate carries over only serialized fields and leaves the others at their
            // defaults.
            for (var type = source.GetType(); type != typeof(Component); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    field.SetValue(copy, Remap(field.GetValue(source), map));
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object obj:
                    return map.TryGetValue(obj, out var mapped) ? mapped : obj;
                case UnityEvent:
                    return new UnityEvent();
                case Array array:
                    var arrayCopy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (var i = 0; i < array.Length; i++)
                    {
                        arrayCopy.SetValue(Remap(array.GetValue(i), map), i);
                    }

                    return arrayCopy;
                case IList list when value.GetType().IsGenericType:
                    var listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list)
                    {
                        listCopy.Add(Remap(item, map));
                    }

                    return listCopy;
                // Other reference values, such as plain class instances or dictionaries, are
                // shared by reference between the original and the copy here. Unity gives the copy
                // its own instance of a serializable plain class.
                default:
                    return value;
            }
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// The instance is only constructed here, while Unity's CreateInstance also calls Awake and
        /// OnEnable on the new ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> components = new();
        internal bool keptOnLoad;

        public GameObject(string name) : this(name, true) { }

        internal GameObject(string name, bool active)
        {
            this.name = name;
            activeSelf = active;
            transform = (Transform)Attach(new Transform());
            All.Add(this);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        /// <summary>
        /// Any tag string is accepted here; Unity throws a UnityException when the tag is not
        /// defined in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get; private set; }
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Deactivating calls no OnDisable. Reactivating calls no OnEnable on components that have
        /// already woken, because Wake returns early for them. Unity calls OnDisable and OnEnable
        /// on every such change.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            if (activeInHierarchy)
            {
                Wake();
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var component = Attach((Component)Activator.CreateInstance(componentType, true));
            if (activeInHierarchy)
            {
                component.Wake();
            }

            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var primitive = new GameObject(type.ToString());
            primitive.AddComponent<MeshRenderer>();
            // A sphere gets a plain Collider, and neither shape gets a MeshFilter. Unity's
            // CreatePrimitive adds a MeshFilter, and a SphereCollider for a sphere.
            if (type == PrimitiveType.Capsule)
            {
                primitive.AddComponent<CapsuleCollider>();
            }
            else
            {
                primitive.AddComponent<Collider>();
            }

            return primitive;
        }

        internal Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        internal void Wake()
        {
            foreach (var component in components.ToList())
            {
                component.Wake();
            }

            foreach (Transform child in transform)
            {
                if (child.gameObject.activeSelf)
                {
                    child.gameObject.Wake();
                }
            }
        }

        internal void MarkDestroyed()
        {
            destroyed = true;
            All.Remove(this);
            components.ForEach(c => c.Release());
            foreach (Transform child in transform)
            {
                child.gameObject.MarkDestroyed();
            }
        }
    }

    public class Component : Object
    {
        internal bool awoken;
        internal bool started;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        // As in Unity, a component that woke hears OnDestroy when it goes.
        internal void Release()
        {
            if (awoken && !destroyed)
            {
                EngineLoop.Call(this, "OnDestroy");
            }

            destroyed = true;
        }

        internal void Wake()
        {
            if (awoken || destroyed)
            {
                return;
            }

            awoken = true;
            EngineLoop.Call(this, "Awake");
            if (this is Behaviour { enabled: true })
            {
                EngineLoop.Call(this, "OnEnable");
            }
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            // Disabling calls no OnDisable here, unlike Unity.
            set
            {
                var enabling = value && !_enabled;
                _enabled = value;
                if (enabling && awoken && gameObject.activeInHierarchy)
                {
                    EngineLoop.Call(this, "OnEnable");
                }
            }
        }
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> routines = new();
        internal MonoBehaviour owner;

        // Runs until the innermost routine yields something other than a nested routine; false when done.
        internal bool Advance()
        {
            while (routines.Count > 0)
            {
                var top = routines.Peek();
                if (!top.MoveNext())
                {
                    routines.Pop();
                }
                else if (top.Current is IEnumerator nested)
                {
                    routines.Push(nested);
                }
                else
                {
                    return true;
                }
            }

            return false;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = this };
            coroutine.routines.Push(routine);
            if (coroutine.Advance())
            {
                EngineLoop.Coroutines.Add(coroutine);
            }

            return coroutine;
        }
    }

    // The host's frame loop: Start once, then Update, agents moved, coroutines resumed, every frame.
    public static class EngineLoop
    {
        internal static readonly List<Coroutine> Coroutines = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();

        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            var behaviours = GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<Behaviour>()
                .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ToList();
            foreach (var behaviour in behaviours.Where(b => !b.started && b.enabled && !b.destroyed))
            {
                behaviour.started = true;
                Call(behaviour, "Start");
            }

            // Step calls only Start and Update. FixedUpdate and LateUpdate, which Unity also runs
            // each frame, are never called here.
            foreach (var behaviour in behaviours.Where(b => b.started && b.enabled && !b.destroyed && b.gameObject.activeInHierarchy))
            {
                Call(behaviour, "Update");
            }

            foreach (var agent in behaviours.OfType<NavMeshAgent>().Where(a => a.enabled && !a.destroyed))
            {
                agent.Move(deltaTime);
            }

            foreach (var coroutine in Coroutines.ToList())
            {
                if (coroutine.owner.destroyed || !coroutine.owner.gameObject.activeInHierarchy || !coroutine.Advance())
                {
                    Coroutines.Remove(coroutine);
                }
            }
        }

        public static void Run(float seconds, float framesPerSecond = 30f)
        {
            for (var frame = 0; frame < seconds * framesPerSecond; frame++)
            {
                Step(1f / framesPerSecond);
            }
        }

        // What loading another scene does: every object not kept by DontDestroyOnLoad goes.
        public static void UnloadScene()
        {
            foreach (var gameObject in GameObject.All.Where(g => g.transform.parent == null && !g.keptOnLoad).ToList())
            {
                Object.Destroy(gameObject);
            }
        }

        internal static void Call(Component component, string methodName)
        {
            var key = (component.GetType(), methodName);
            if (!Methods.TryGetValue(key, out var method))
            {
                for (var type = key.Item1; method == null && type != typeof(Component); type = type.BaseType)
                {
                    method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                }

                Methods[key] = method;
            }

            try
            {
                // A Start declared as returning IEnumerator is invoked, but the returned routine
                // is dropped, so its body never runs. Unity runs such a Start as a coroutine.
                method?.Invoke(component, null);
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException!).Throw();
            }
        }
    }

    public sealed class Transform : Component, IEnumerable
    {
        private readonly List<Transform> _children = new();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = new(1f, 1f, 1f);

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public Transform root => _parent == null ? this : _parent.root;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * new Vector3(0f, 0f, 1f);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            var worldPosition = position;
            var worldRotation = rotation;
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        public Transform Find(string path)
        {
            var current = this;
            foreach (var name in path.Split('/'))
            {
                current = current?._children.FirstOrDefault(c => c.gameObject.name == name);
            }

            return current;
        }

        public bool IsChildOf(Transform parent) => this == parent || (_parent != null && _parent.IsChildOf(parent));

        public Vector3 TransformPoint(Vector3 point)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return _parent == null ? local : _parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = _parent == null ? point : _parent.InverseTransformPoint(point);
            var unrotated = Quaternion.Inverse(localRotation) * (local - localPosition);
            return new Vector3(unrotated.x / localScale.x, unrotated.y / localScale.y, unrotated.z / localScale.z);
        }

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    public static class Random
    {
        private static System.Random _random = new();

        /// <summary>
        /// NextDouble never returns 1, so value lies in [0, 1); Unity's Random.value can also
        /// return 1.
        /// </summary>
        public static float value => (float)_random.NextDouble();

        public static void InitState(int seed) => _random = new System.Random(seed);

        /// <summary>
        /// For the same reason this float Range never returns maxInclusive, although Unity's can.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + value * (maxInclusive - minInclusive);

        public static int Range(int minInclusive, int maxExclusive) => maxExclusive > minInclusive ? _random.Next(minInclusive, maxExclusive) : minInclusive;
    }

    public struct LayerMask
    {
        private static readonly string[] Layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Player", "Enemy", "HideTriggers" };
        private int _mask;

        public static implicit operator int(LayerMask mask) => mask._mask;

        public static implicit operator LayerMask(int mask) => new() { _mask = mask };

        public static int NameToLayer(string layerName) => Array.IndexOf(Layers, layerName);

        public static int GetMask(params string[] layerNames) => layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, layer) => mask | (1 << layer));
    }

    public struct RaycastHit
    {
        public Transform transform { get; internal set; }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    // The stand-in level has no geometry: nothing is ever hit.
    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            return false;
        }
    }

    public class Collider : Component { }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float height { get; set; }
        public float radius { get; set; }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Any name gives a new Shader here; Unity's Shader.Find returns null for a shader it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public class Material : Object
    {
        public readonly Dictionary<string, object> properties = new();
        public readonly HashSet<string> keywords = new();

        public Material(Shader shader) => this.shader = shader;

        public Shader shader { get; }
        public Color color { get; set; }
        public bool enableInstancing { get; set; }
        public int renderQueue { get; set; }

        public void SetFloat(string name, float value) => properties[name] = value;

        public void SetInt(string name, int value) => properties[name] = value;

        public void SetColor(string name, Color value) => properties[name] = value;

        public void EnableKeyword(string keyword) => keywords.Add(keyword);

        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public sealed class MeshRenderer : Component
    {
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }

    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new();

        public void AddListener(UnityAction call) => _listeners.Add(call);

        public void RemoveListener(UnityAction call) => _listeners.Remove(call);

        public void Invoke() => _listeners.ToList().ForEach(listener => listener());
    }
}
