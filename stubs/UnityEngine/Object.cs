// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// Behaviour, MonoBehaviour, ScriptableObject) and its frame loop. Not Unity: a plain replacement
// that lets the mod's code run. Instantiate clones a hierarchy and names it "<name>(Clone)";
// Destroy is deferred to the end of the frame; a destroyed object compares equal to null;
// Awake runs when a component becomes active, Start before its first Update.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        private string m_name = "";
        internal bool m_destroyed;
        internal readonly int m_instanceId = ++s_nextId;

        public virtual string name { get => m_name; set => m_name = value; }

        public int GetInstanceID() => m_instanceId;

        public override string ToString() => name;

        public static implicit operator bool(Object obj) => !IsNull(obj);

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);

        public override int GetHashCode() => m_instanceId;

        private static bool IsNull(Object obj) => ReferenceEquals(obj, null) || obj.m_destroyed;

        public static T Instantiate<T>(T original) where T : Object => Engine.Clone(original, null, false, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Engine.Clone(original, null, false, position, rotation);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Engine.Clone(original, parent, false, null, null);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            Engine.Clone(original, parent, worldPositionStays, null, null);

        public static void Destroy(Object obj, float t = 0f)
        {
            if (!ReferenceEquals(obj, null)) Engine.ScheduleDestroy(obj, Time.time + t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!ReferenceEquals(obj, null)) Engine.DestroyNow(obj);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Transform transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.m_gameObject = this;
            m_components.Add(transform);
            Engine.Register(this);
            foreach (Type type in components)
            {
                if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
            }
        }

        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            // Only Awake is sent on activation, and OnEnable and OnDisable are never sent here,
            // while Unity sends them whenever a component becomes active or inactive.
            if (activeInHierarchy) Engine.AwakeHierarchy(this);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var primitive = new GameObject(type.ToString());
            primitive.AddComponent<MeshFilter>();
            primitive.AddComponent<MeshRenderer>();
            // Every primitive gets a BoxCollider and the default unit-cube mesh bounds, while
            // Unity gives spheres a SphereCollider, capsules and cylinders a CapsuleCollider, and
            // planes and quads a MeshCollider.
            primitive.AddComponent<BoxCollider>();
            return primitive;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.m_gameObject = this;
            m_components.Add(component);
            // ParticleSystem is the only type that pulls in a required component here, because
            // RequireComponent and DisallowMultipleComponent attributes are not checked as they
            // are in Unity.
            if (component is ParticleSystem && GetComponent<ParticleSystemRenderer>() == null) AddComponent<ParticleSystemRenderer>();
            if (activeInHierarchy) Engine.Awake(component);
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => !c.m_destroyed && type.IsInstanceOfType(c));

        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject node, bool includeInactive, List<T> found)
        {
            if (node.m_destroyed || (!includeInactive && !node.activeInHierarchy)) return;
            found.AddRange(node.GetComponents<T>());
            foreach (Transform child in node.transform.m_children) Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    /// <summary>
    /// The stand-in engine: owns every live object, runs the frame loop and the deferred destroys.
    /// The host (the example or a test) calls Step to advance time.
    /// </summary>
    public static class Engine
    {
        private static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly List<(Object Target, float Time)> PendingDestroys = new List<(Object, float)>();
        private static readonly HashSet<Component> Awoken = new HashSet<Component>();
        private static readonly HashSet<Component> Started = new HashSet<Component>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private static GameObject s_prefabRoot;

        /// <summary>
        /// An inactive holder: prefabs parented here never wake, as assets don't in the engine.
        /// </summary>
        public static Transform PrefabRoot
        {
            get
            {
                if (s_prefabRoot == null)
                {
                    s_prefabRoot = new GameObject("Prefabs");
                    s_prefabRoot.SetActive(false);
                }
                return s_prefabRoot.transform;
            }
        }

        internal static void Register(GameObject gameObject) => Objects.Add(gameObject);

        public static void Step(float dt = 0.02f)
        {
            Time.deltaTime = dt;
            Time.fixedDeltaTime = dt;
            Time.time += dt;
            // FixedUpdate runs exactly once per Step, with fixedDeltaTime forced to dt, while
            // Unity runs it zero or more times per frame on its own fixed step.
            Time.frameCount++;
            foreach (Behaviour behaviour in Live())
            {
                if (!Started.Contains(behaviour) && behaviour.isActiveAndEnabled && !behaviour.m_destroyed)
                {
                    Started.Add(behaviour);
                    Send(behaviour, "Start");
                }
            }
            foreach (string message in new[] { "FixedUpdate", "Update", "LateUpdate" })
            {
                foreach (Behaviour behaviour in Live())
                {
                    if (behaviour.isActiveAndEnabled && !behaviour.m_destroyed) Send(behaviour, message);
                }
            }
            FlushDestroys();
        }

        public static void Frames(int count, float dt = 0.02f)
        {
            for (int i = 0; i < count; i++) Step(dt);
        }

        private static List<Behaviour> Live()
        {
            var behaviours = new List<Behaviour>();
            foreach (GameObject gameObject in Objects.ToArray())
            {
                if (!gameObject.m_destroyed && gameObject.activeInHierarchy) behaviours.AddRange(gameObject.m_components.OfType<Behaviour>());
            }
            return behaviours;
        }

        internal static void Awake(Component component)
        {
            if (!Awoken.Add(component)) return;
            Send(component, "Awake");
        }

        internal static void AwakeHierarchy(GameObject gameObject)
        {
            if (!gameObject.activeInHierarchy) return;
            foreach (Component component in gameObject.m_components.ToArray()) Awake(component);
            foreach (Transform child in gameObject.transform.m_children.ToArray()) AwakeHierarchy(child.gameObject);
        }

        internal static void Send(Object target, string message)
        {
            Type type = target.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                Messages[(type, message)] = method;
            }
            if (method == null) return;
            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                // The engine logs an exception from a message and carries on with the frame.
                Debug.LogError(e.InnerException?.ToString());
            }
        }

        internal static void ScheduleDestroy(Object target, float time)
        {
            if (!target.m_destroyed) PendingDestroys.Add((target, time));
        }

        private static void FlushDestroys()
        {
            foreach (var pending in PendingDestroys.ToArray())
            {
                if (pending.Time <= Time.time)
                {
                    PendingDestroys.Remove(pending);
                    DestroyNow(pending.Target);
                }
            }
        }

        internal static void DestroyNow(Object target)
        {
            if (target.m_destroyed) return;
            switch (target)
            {
                case GameObject gameObject:
                    foreach (Transform child in gameObject.transform.m_children.ToArray()) DestroyNow(child.gameObject);
                    foreach (Component component in gameObject.m_components.ToArray())
                    {
                        if (Awoken.Contains(component)) Send(component, "OnDestroy");
                        component.m_destroyed = true;
                    }
                    gameObject.m_destroyed = true;
                    gameObject.transform.SetParent(null, false);
                    Objects.Remove(gameObject);
                    break;
                // Destroying a Transform is silently ignored here, while Unity refuses it and logs
                // an error.
                case Transform _:
                    break;
                case Component component:
                    if (Awoken.Contains(component)) Send(component, "OnDestroy");
                    component.m_destroyed = true;
                    component.m_gameObject.m_components.Remove(component);
                    break;
                default:
                    target.m_destroyed = true;
                    break;
            }
        }

        internal static T Clone<T>(T original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation) where T : Object
        {
            if (original is GameObject || original is Component)
            {
                GameObject source = original is GameObject go ? go : ((Component)(Object)original).gameObject;
                var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
                GameObject copy = CloneHierarchy(source, map);
                copy.name = source.name + "(Clone)";
                foreach (var pair in map.ToArray())
                {
                    if (pair.Key is Component sourceComponent && !(sourceComponent is Transform)) CopyFields(sourceComponent, pair.Value, map);
                }
                Transform transform = copy.transform;
                transform.localPosition = source.transform.localPosition;
                transform.localRotation = source.transform.localRotation;
                transform.localScale = source.transform.localScale;
                if (parent != null)
                {
                    Vector3 world = source.transform.position;
                    Quaternion worldRotation = source.transform.rotation;
                    transform.SetParent(parent, false);
                    if (worldPositionStays)
                    {
                        transform.position = world;
                        transform.rotation = worldRotation;
                    }
                }
                if (position.HasValue) transform.position = position.Value;
                if (rotation.HasValue) transform.rotation = rotation.Value;
                AwakeHierarchy(copy);
                return (T)map[original];
            }
            var clone = (T)CloneObject(original, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
            clone.name = original.name + "(Clone)";
            return clone;
        }

        private static GameObject CloneHierarchy(GameObject source, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name);
            copy.layer = source.layer;
            // Inactive until the whole hierarchy is built, so no Awake sees a half-made copy.
            copy.SetActive(false);
            map[source] = copy;
            foreach (Component component in source.m_components)
            {
                if (component.m_destroyed) continue;
                if (component is Transform sourceTransform)
                {
                    Transform transform = copy.transform;
                    if (sourceTransform is RectTransform sourceRect)
                    {
                        transform = new RectTransform();
                        transform.m_gameObject = copy;
                        copy.m_components[0] = transform;
                        ((RectTransform)transform).CopyLayout(sourceRect);
                    }
                    map[sourceTransform] = transform;
                    continue;
                }
                var clone = (Component)MemberwiseCopy(component);
                clone.m_gameObject = copy;
                clone.m_destroyed = false;
                copy.m_components.Add(clone);
                map[component] = clone;
            }
            foreach (Transform child in source.transform.m_children)
            {
                GameObject childCopy = CloneHierarchy(child.gameObject, map);
                childCopy.transform.SetParent(copy.transform, false);
                childCopy.transform.localPosition = child.localPosition;
                childCopy.transform.localRotation = child.localRotation;
                childCopy.transform.localScale = child.localScale;
                childCopy.SetActive(child.gameObject.activeSelf);
            }
            // The copy's own flag is restored without waking it; Clone wakes the finished copy.
            copy.m_activeSelf = source.activeSelf;
            return copy;
        }

        private static object CloneObject(object source, Dictionary<object, object> map)
        {
            var copy = MemberwiseCopy(source);
            map[source] = copy;
            CopyFields(source, copy, map);
            return copy;
        }

        /// <summary>
        /// Copies serialized state the way the engine does: references into the cloned hierarchy
        /// point at the copies, other engine objects stay shared, and plain serializable data,
        /// lists and arrays are copied deeply.
        /// </summary>
        private static void CopyFields(object source, object copy, Dictionary<object, object> map)
        {
            // Every instance field is copied, serialized or not, so private, NonSerialized and
            // property backing fields carry over, while Unity copies only serialized fields and
            // leaves the rest at their initial values.
            for (Type type = source.GetType(); type != null && type != typeof(Object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    field.SetValue(copy, CopyValue(field.GetValue(source), map));
                }
            }
        }

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null || value is string || value.GetType().IsPrimitive || value.GetType().IsEnum) return value;
            if (map.TryGetValue(value, out object mapped)) return mapped;
            if (value is Object) return value;
            Type type = value.GetType();
            if (type.IsArray)
            {
                var array = (Array)value;
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                map[value] = copy;
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                return copy;
            }
            // Dictionaries are copied entry by entry here, while Unity does not serialize them, so
            // its clone keeps whatever its field initializer made.
            if (value is IDictionary dictionary)
            {
                var copy = (IDictionary)Activator.CreateInstance(type);
                map[value] = copy;
                foreach (DictionaryEntry entry in dictionary) copy[entry.Key] = CopyValue(entry.Value, map);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                map[value] = list;
                foreach (object item in (IList)value) list.Add(CopyValue(item, map));
                return list;
            }
            if (type.IsValueType || type.IsDefined(typeof(SerializableAttribute), false) && !(value is Delegate))
            {
                if (type.IsValueType && type.Namespace == "UnityEngine") return value;
                return CloneObject(value, map);
            }
            // An instance of a class without [Serializable] is shared between original and clone
            // here, while Unity does not serialize it and its clone keeps its own initial value.
            return value;
        }

        private static readonly MethodInfo MemberwiseCloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Both clone paths start from this copy, and CopyFields stops at Object, so a clone keeps
        /// the source's m_instanceId and therefore its GetInstanceID and GetHashCode, while in
        /// Unity every clone gets a new id.
        /// </summary>
        private static object MemberwiseCopy(object source) => MemberwiseCloneMethod.Invoke(source, null);

        /// <summary>Every live object with a component of the type, for the game's own lookups.</summary>
        public static IEnumerable<T> FindAll<T>() where T : Component
        {
            foreach (GameObject gameObject in Objects.ToArray())
            {
                if (gameObject.m_destroyed || !gameObject.activeInHierarchy) continue;
                foreach (T component in gameObject.GetComponents<T>()) yield return component;
            }
        }
    }
}
