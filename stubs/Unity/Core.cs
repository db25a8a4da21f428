// Stand-in for the Unity engine's core object model: objects, components, game objects, transforms and the MonoBehaviour lifecycle, with plain state a run or a test can observe.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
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
        HideAndDontSave = 61,
    }

    public enum FindObjectsSortMode
    {
        None,
        InstanceID,
    }

    public enum FindObjectsInactive
    {
        Exclude,
        Include,
    }

    public class Object
    {
        private static int s_nextId;
        private static readonly List<Object> s_live = new List<Object>();

        private string m_name;
        private int m_instanceId;
        internal bool m_destroyed;

        public Object()
        {
            m_instanceId = ++s_nextId;
            s_live.Add(this);
        }

        public virtual string name
        {
            get => m_name ?? "";
            set => m_name = value;
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_instanceId;

        internal static bool IsAlive(Object o) => o is not null && !o.m_destroyed;

        internal static IReadOnlyList<Object> LiveObjects => s_live;

        public static implicit operator bool(Object o) => IsAlive(o);

        // A destroyed object equals null, as in the engine; two objects are equal only when they are the same one.
        public static bool operator ==(Object a, Object b)
        {
            if (a is null) return !IsAlive(b);
            if (b is null) return !IsAlive(a);
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is null ? !IsAlive(this) : ReferenceEquals(this, other);
        public override int GetHashCode() => m_instanceId;
        public override string ToString() => $"{name} ({GetType().FullName})";

        // Destroying

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            // With no delay this stub destroys the object at once, so it already compares equal to
            // null on the next line. Unity defers even a zero-delay Destroy until after the
            // current Update loop, though always before rendering.
            if (t <= 0f) DestroyNow(obj);
            else FrameLoop.ScheduleDestroy(obj, Time.time + t);
        }

        public static void DestroyImmediate(Object obj) => DestroyNow(obj);

        /// <summary>
        /// An empty body: nothing is marked or moved. Unity moves the object's root into a scene
        /// that survives later scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal static void DestroyNow(Object obj)
        {
            if (!IsAlive(obj)) return;
            switch (obj)
            {
                case GameObject go:
                    foreach (Transform child in go.transform.Children.ToArray()) DestroyNow(child.gameObject);
                    foreach (Component c in go.Components.ToArray()) if (c is not Transform) DestroyComponent(c);
                    go.transform.SetParent(null);
                    MarkDestroyed(go.transform);
                    MarkDestroyed(go);
                    break;
                case Transform t:
                    DestroyNow(t.gameObject);
                    break;
                case Component c:
                    DestroyComponent(c);
                    break;
                default:
                    MarkDestroyed(obj);
                    break;
            }
        }

        private static void DestroyComponent(Component c)
        {
            if (c is Behaviour b && b.enabled && b.gameObject.activeInHierarchy && b is MonoBehaviour mb) Lifecycle.Call(mb, "OnDisable");
            if (c is MonoBehaviour m && m.m_awoken) Lifecycle.Call(m, "OnDestroy");
            c.gameObject.Components.Remove(c);
            MarkDestroyed(c);
        }

        internal static void MarkDestroyed(Object o)
        {
            o.m_destroyed = true;
            s_live.Remove(o);
        }

        // Cloning

        public static T Instantiate<T>(T original) where T : Object => (T)CloneAny(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneAny(original, parent, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)CloneAny(original, parent, null, null, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)CloneAny(original, null, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)CloneAny(original, parent, position, rotation);

        private static Object CloneAny(Object original, Transform parent, Vector3? position, Quaternion? rotation, bool worldPositionStays = false)
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original switch
            {
                GameObject g => g,
                Component c => c.gameObject,
                _ => null,
            };
            if (sourceGo is null)
            {
                Object copy = Cloning.NewInstance(original);
                Cloning.CopyState(original, copy, new Dictionary<Object, Object> { [original] = copy });
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            GameObject clone = CloneHierarchy(sourceGo, map);
            clone.name = sourceGo.name + "(Clone)";

            Transform t = clone.transform;
            if (parent is not null) t.SetParent(parent, worldPositionStays);
            if (position.HasValue) t.position = position.Value;
            if (rotation.HasValue) t.rotation = rotation.Value;
            if (parent is null && !position.HasValue)
            {
                t.localPosition = sourceGo.transform.position;
                t.localRotation = sourceGo.transform.rotation;
            }

            if (clone.activeInHierarchy) Lifecycle.AwakeHierarchy(clone);
            return map[original];
        }

        private static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var pending = new List<(Component from, Component to)>();
            GameObject go = CreateCopies(source, map, pending);
            foreach ((Component from, Component to) in pending) Cloning.CopyState(from, to, map);
            return go;
        }

        private static GameObject CreateCopies(GameObject source, Dictionary<Object, Object> map, List<(Component, Component)> pending)
        {
            var go = new GameObject(source.name);
            go.m_activeSelf = source.m_activeSelf;
            go.layer = source.layer;
            go.tag = source.tag;
            go.hideFlags = source.hideFlags;
            map[source] = go;

            Transform st = source.transform;
            Transform t = go.transform;
            if (st is RectTransform && t is not RectTransform) t = go.ReplaceTransform(new RectTransform());
            st.CopyLocalTo(t);
            map[st] = t;

            foreach (Component c in source.Components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var copy = (Component)Cloning.NewInstance(c);
                copy.m_gameObject = go;
                go.Components.Add(copy);
                map[c] = copy;
                pending.Add((c, copy));
            }

            foreach (Transform child in st.Children)
            {
                GameObject childClone = CreateCopies(child.gameObject, map, pending);
                childClone.transform.SetParent(t, false);
            }
            return go;
        }

        internal object ShallowCopy() => MemberwiseClone();

        internal void ResetIdentity()
        {
            m_instanceId = ++s_nextId;
            m_destroyed = false;
            m_name = null;
            if (!s_live.Contains(this)) s_live.Add(this);
        }

        // Finding

        public static T FindObjectOfType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindAll<T>(includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindAll<T>(false).ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindAll<T>(includeInactive).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => FindAll<T>(false).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object =>
            FindAll<T>(findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();
        /// <summary>
        /// The sort mode is ignored in this stub, and results keep the order of the live list.
        /// Unity sorts by instance ID when InstanceID is passed.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindAll<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            FindAll<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();

        private static IEnumerable<T> FindAll<T>(bool includeInactive) where T : Object
        {
            foreach (Object o in s_live.ToArray())
            {
                if (o is not T match || o.m_destroyed) continue;
                if (!includeInactive)
                {
                    if (o is GameObject g && !g.activeInHierarchy) continue;
                    if (o is Component c && !c.gameObject.activeInHierarchy) continue;
                }
                yield return match;
            }
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;

        public override string name
        {
            get => m_gameObject?.name ?? base.name;
            set { if (m_gameObject is not null) m_gameObject.name = value; else base.name = value; }
        }

        public string tag
        {
            get => m_gameObject.tag;
            set => m_gameObject.tag = value;
        }

        public bool CompareTag(string tag) => m_gameObject.CompareTag(tag);

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => m_gameObject.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_gameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>() => m_gameObject.GetComponentsInParent<T>();
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (this is MonoBehaviour mb && !m_destroyed && m_gameObject is not null && m_gameObject.activeInHierarchy)
                {
                    if (value)
                    {
                        if (!mb.m_awoken) Lifecycle.Awake(mb);
                        else Lifecycle.Call(mb, "OnEnable");
                    }
                    else Lifecycle.Call(mb, "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => m_enabled && m_gameObject is not null && m_gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;
        internal bool m_started;
        internal List<Coroutine> m_coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Unity logs an error and starts nothing when the behaviour's game object is inactive.
            // This stub starts the routine on any behaviour and, as Unity does, runs its first
            // step at once.
            var c = new Coroutine(this, routine);
            m_coroutines.Add(c);
            c.Step();
            return c;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine is null) return;
            routine.m_done = true;
            m_coroutines.Remove(routine);
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            FrameLoop.ScheduleInvoke(this, methodName, Time.time + time, repeatRate);

        internal void TickCoroutines()
        {
            foreach (Coroutine c in m_coroutines.ToArray())
            {
                if (c.m_done) continue;
                c.Step();
            }
            m_coroutines.RemoveAll(c => c.m_done);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            T so = (T)Activator.CreateInstance(typeof(T), true);
            Lifecycle.CallOn(so, "Awake");
            Lifecycle.CallOn(so, "OnEnable");
            return so;
        }
    }

    public enum PrimitiveType
    {
        Sphere,
        Capsule,
        Cylinder,
        Cube,
        Plane,
        Quad,
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool m_activeSelf = true;
        private Transform m_transform;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, Array.Empty<Type>()) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            m_transform.m_gameObject = this;
            Components.Add(m_transform);
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform => m_transform;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here. Unity throws when a tag that is not defined in its
        /// tag manager is assigned.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_transform; t is not null; t = t.parent)
                    if (!t.gameObject.m_activeSelf) return false;
                return !m_destroyed;
            }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool wasActive = activeInHierarchy;
            m_activeSelf = value;
            bool isActive = activeInHierarchy;
            if (!wasActive && isActive) Lifecycle.AwakeHierarchy(this);
            else if (wasActive && !isActive) Lifecycle.DisableHierarchy(this);
        }

        /// <summary>
        /// This is a plain string comparison, so an undefined tag just gives false. Unity logs an
        /// error for a tag that is not defined.
        /// </summary>
        public bool CompareTag(string tag) => this.tag == tag;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Plane:
                case PrimitiveType.Quad:
                // Cylinder gets a MeshCollider in this stub. Unity gives its cylinder primitive a
                // CapsuleCollider.
                case PrimitiveType.Cylinder: go.AddComponent<MeshCollider>(); break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        public static GameObject Find(string name)
        {
            foreach (Object o in LiveObjects.ToArray())
                if (o is GameObject g && g.activeInHierarchy && g.name == name) return g;
            return null;
        }

        internal Transform ReplaceTransform(Transform replacement)
        {
            Transform old = m_transform;
            replacement.m_gameObject = this;
            replacement.TakePlaceOf(old);
            Components[Components.IndexOf(old)] = replacement;
            m_transform = replacement;
            MarkDestroyed(old);
            return replacement;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(RectTransform))
                return m_transform as RectTransform ?? ReplaceTransform(new RectTransform());
            if (componentType == typeof(Transform)) return m_transform;
            // Only the particle system renderer is added along with a component, and
            // RequireComponent attributes are not read. Unity also adds the components a type
            // requires.
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_gameObject = this;
            Components.Add(c);
            // A particle system always comes with its renderer, as the engine adds it.
            if (c is ParticleSystem && GetComponent<ParticleSystemRenderer>() == null) AddComponent(typeof(ParticleSystemRenderer));
            if (c is MonoBehaviour mb && activeInHierarchy) Lifecycle.Awake(mb);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in Components)
                if (c is T t && !c.m_destroyed) return t;
            return default;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component is not null;
        }

        public T[] GetComponents<T>() => Components.Where(c => !c.m_destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var results = new List<T>();
            GetComponentsInChildren(includeInactive, results);
            return results.ToArray();
        }

        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(this, includeInactive, results);
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> results)
        {
            if (!includeInactive && !go.m_activeSelf) return;
            foreach (Component c in go.Components)
                if (c is T t && !c.m_destroyed) results.Add(t);
            foreach (Transform child in go.transform.Children) Collect(child.gameObject, includeInactive, results);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_transform; t is not null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found is not null) return found;
            }
            return default;
        }

        public T[] GetComponentsInParent<T>()
        {
            var results = new List<T>();
            // Components on inactive parents are included here. Unity's parameterless
            // GetComponentsInParent leaves out components on inactive game objects.
            for (Transform t = m_transform; t is not null; t = t.parent) results.AddRange(t.gameObject.GetComponents<T>());
            return results.ToArray();
        }
    }

    public class Transform : Component, IEnumerable
    {
        private Transform m_parent;
        internal readonly List<Transform> Children = new List<Transform>();
        private Vector3 m_localPosition;
        private Quaternion m_localRotation = Quaternion.identity;
        private Vector3 m_localScale = Vector3.one;

        internal void TakePlaceOf(Transform old)
        {
            old.CopyLocalTo(this);
            m_parent = old.m_parent;
            if (m_parent is not null) m_parent.Children[m_parent.Children.IndexOf(old)] = this;
            foreach (Transform child in old.Children)
            {
                child.m_parent = this;
                Children.Add(child);
            }
            old.Children.Clear();
            old.m_parent = null;
        }

        internal void CopyLocalTo(Transform other)
        {
            other.m_localPosition = m_localPosition;
            other.m_localRotation = m_localRotation;
            other.m_localScale = m_localScale;
        }

        public Transform parent
        {
            get => m_parent;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_parent is not null) t = t.m_parent;
                return t;
            }
        }

        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, m_parent)) return;
            Vector3 worldPos = position;
            Quaternion worldRot = rotation;
            Vector3 worldScale = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            m_parent?.Children.Remove(this);
            m_parent = p;
            p?.Children.Add(this);
            if (worldPositionStays)
            {
                position = worldPos;
                rotation = worldRot;
                Vector3 ps = p is null ? Vector3.one : p.lossyScale;
                m_localScale = new Vector3(Div(worldScale.x, ps.x), Div(worldScale.y, ps.y), Div(worldScale.z, ps.z));
            }
            bool isActive = gameObject.activeInHierarchy;
            if (!wasActive && isActive) Lifecycle.AwakeHierarchy(gameObject);
            else if (wasActive && !isActive) Lifecycle.DisableHierarchy(gameObject);
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t is not null; t = t.m_parent)
                if (ReferenceEquals(t, p)) return true;
            return false;
        }

        public Transform Find(string n)
        {
            string[] parts = n.Split('/');
            Transform current = this;
            foreach (string part in parts)
            {
                Transform next = null;
                foreach (Transform child in current.Children)
                    if (child.gameObject.name == part) { next = child; break; }
                if (next is null) return null;
                current = next;
            }
            return current;
        }

        public int GetSiblingIndex() => m_parent is null ? 0 : m_parent.Children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (m_parent is null) return;
            List<Transform> siblings = m_parent.Children;
            siblings.Remove(this);
            siblings.Insert(Math.Clamp(index, 0, siblings.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public Vector3 localPosition
        {
            get => m_localPosition;
            set => m_localPosition = value;
        }

        public Quaternion localRotation
        {
            get => m_localRotation;
            set => m_localRotation = value.normalized;
        }

        public Vector3 localScale
        {
            get => m_localScale;
            set => m_localScale = value;
        }

        public Vector3 position
        {
            get => m_parent is null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
            set => m_localPosition = m_parent is null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent is null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = (m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * value).normalized;
        }

        /// <summary>
        /// The world scale here is the componentwise product of the local scales, which ignores
        /// rotation. Unity derives lossyScale from the world matrix, so the two differ when a
        /// rotated parent has non-uniform scale.
        /// </summary>
        public Vector3 lossyScale => m_parent is null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
        {
            m_localPosition = localPosition;
            this.localRotation = localRotation;
        }

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(Div(local.x, s.x), Div(local.y, s.y), Div(local.z, s.z));
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal,
            Vertical,
        }

        private Vector2 m_anchoredPosition;

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        private Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        // The pivot's position from the point between the anchors; it also places the transform locally.
        public Vector2 anchoredPosition
        {
            // The value is returned as it was last set, so moving localPosition or changing the
            // anchors afterwards leaves it unchanged. Unity derives anchoredPosition from the
            // current local position and anchors.
            get => m_anchoredPosition;
            set
            {
                m_anchoredPosition = value;
                Rect pr = ParentRect;
                Vector2 anchorPoint = pr.min + Vector2.Scale(anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot), pr.size);
                localPosition = new Vector3(anchorPoint.x + value.x, anchorPoint.y + value.y, localPosition.z);
            }
        }

        // The rectangle in local space around the pivot: its size is sizeDelta plus the anchors' share of the parent.
        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta + Vector2.Scale(anchorMax - anchorMin, ParentRect.size);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 delta = sizeDelta;
            delta[i] = size - ParentRect.size[i] * (anchorMax[i] - anchorMin[i]);
            sizeDelta = delta;
        }

        // Bottom-left, top-left, top-right, bottom-right, in world space.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    // The lifecycle messages, found by name on the component's class (any visibility), as the engine does.
    internal static class Lifecycle
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string method)
        {
            if (s_cache.TryGetValue((type, method), out MethodInfo cached)) return cached;
            MethodInfo found = null;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                found = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            s_cache[(type, method)] = found;
            return found;
        }

        internal static void CallOn(Object target, string method)
        {
            MethodInfo m = Find(target.GetType(), method);
            if (m == null) return;
            try
            {
                m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        internal static void Call(MonoBehaviour mb, string method) => CallOn(mb, method);

        internal static void Awake(MonoBehaviour mb)
        {
            if (!mb.m_awoken)
            {
                mb.m_awoken = true;
                Call(mb, "Awake");
            }
            if (Object.IsAlive(mb) && mb.enabled && mb.gameObject.activeInHierarchy) Call(mb, "OnEnable");
        }

        internal static void AwakeHierarchy(GameObject go)
        {
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(false))
                if (mb.gameObject.activeInHierarchy && (mb.enabled || !mb.m_awoken)) Awake(mb);
        }

        internal static void DisableHierarchy(GameObject go)
        {
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb.m_awoken && mb.enabled) Call(mb, "OnDisable");
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_routine;
        internal bool m_done;
        private readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        private object m_waiting;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_routine = routine;
            m_stack.Push(routine);
        }

        internal void Step()
        {
            while (true)
            {
                if (m_waiting is WaitForSeconds wfs && Time.time < wfs.m_until) return;
                if (m_waiting is WaitForSecondsRealtime wfr && Time.unscaledTime < wfr.m_until) return;
                if (m_waiting is Coroutine inner && !inner.m_done) return;
                if (m_waiting is CustomYieldInstruction custom && custom.keepWaiting) return;
                m_waiting = null;

                if (m_stack.Count == 0) { m_done = true; return; }
                IEnumerator top = m_stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    m_done = true;
                    return;
                }
                if (!more)
                {
                    m_stack.Pop();
                    continue;
                }
                object current = top.Current;
                switch (current)
                {
                    case WaitForSeconds w:
                        w.m_until = Time.time + w.m_seconds;
                        m_waiting = w;
                        return;
                    case WaitForSecondsRealtime w:
                        w.m_until = Time.unscaledTime + w.m_seconds;
                        m_waiting = w;
                        return;
                    case Coroutine or CustomYieldInstruction:
                        m_waiting = current;
                        continue;
                    case IEnumerator nested:
                        m_stack.Push(nested);
                        continue;
                    default:
                        return;
                }
            }
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        internal float m_until;

        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        internal readonly float m_seconds;
        internal float m_until;

        public WaitForSecondsRealtime(float time) { m_seconds = time; }

        /// <summary>
        /// This reads m_until, which only Coroutine.Step sets when the instruction is yielded; read
        /// before that, it reports done at once. Unity's version starts its own timer on the first
        /// keepWaiting check.
        /// </summary>
        public override bool keepWaiting => Time.unscaledTime < m_until;
    }
}
