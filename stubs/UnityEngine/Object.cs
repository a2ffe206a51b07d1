// Stand-in for the Unity engine: the object model (Object, GameObject, Component, Transform,
// Behaviour, MonoBehaviour, ScriptableObject, Resources). Destroyed objects compare equal to null,
// and scripts get their messages (Awake, OnEnable, Start, OnDisable, OnDestroy) as in Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model on plain objects: every created Object joins a shared live
    /// list, Instantiate copies a game object tree by reflection, and activation changes send
    /// Awake, OnEnable, OnDisable and OnDestroy to scripts through reflected parameterless methods.
    /// </summary>
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61,
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object
    {
        private static int s_nextId;
        // Every live object, in creation order.
        internal static readonly List<Object> Live = new List<Object>();

        private readonly int m_id;
        private string m_name = "";
        internal bool m_destroyed;

        public Object()
        {
            m_id = --s_nextId;
            Live.Add(this);
        }

        public virtual string name
        {
            get => m_name;
            set => m_name = value ?? "";
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_id;

        internal bool Alive => !m_destroyed;

        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => m_id;
        public override bool Equals(object other) => (other == null || other is Object) && Same(this, (Object)other);

        // A destroyed object counts as null.
        private static bool Same(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.m_destroyed;
            bool bNull = ReferenceEquals(b, null) || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator ==(Object a, Object b) => Same(a, b);
        public static bool operator !=(Object a, Object b) => !Same(a, b);
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.m_destroyed;

        // Gone at the end of the frame.
        public static void Destroy(Object obj)
        {
            if (obj)
                Engine.QueueDestroy(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj)
                obj.DestroyNow();
        }

        internal virtual void DestroyNow() => Forget();

        internal void Forget()
        {
            m_destroyed = true;
            Live.Remove(this);
        }

        // There is one scene and it is never unloaded, so every object already lives on.
        public static void DontDestroyOnLoad(Object target) { }

        // Scene objects on active game objects: components and game objects, no assets.
        public static T[] FindObjectsOfType<T>() where T : Object
            => Live.OfType<T>().Where(o => o && (o is Component c ? c.gameObject : o as GameObject)?.activeInHierarchy == true).ToArray();

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Clone(original, null, position, rotation);

        // A copy of the object's whole tree, its components' fields copied by reflection.
        private static T Clone<T>(T original, Transform parent, Vector3? position, Quaternion? rotation) where T : Object
        {
            // Only game objects and components can be copied here: any other Object, such as a
            // ScriptableObject, fails this cast with an InvalidCastException, whereas Unity's
            // Instantiate copies a ScriptableObject as well.
            GameObject src = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject clone = GameObject.CloneTree(src, map);
            clone.name = src.name + "(Clone)";
            Transform t = clone.transform;
            if (parent != null)
                t.SetParent(parent, false);
            if (position.HasValue)
                t.position = position.Value;
            if (rotation.HasValue)
                t.rotation = rotation.Value;
            foreach (var pair in map.ToArray())
                if (pair.Key is Component from && !(from is Transform))
                    CopyFields(from, pair.Value, map);
            // only now, with every field in place, does the copy wake up
            foreach (object o in map.Values)
                if (o is GameObject g)
                    g.m_building = false;
            clone.WakeTree();
            return (T)map[original];
        }

        // Every public instance field of the component's own classes, the ones Unity saves; the
        // others keep what the copy's constructor gave them. As Unity's copy does, lists, arrays
        // and [Serializable] classes are copied, and references into the copied tree point into
        // the copy.
        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            // Only public fields are copied in this stub. Unity's copy also carries private fields
            // marked [SerializeField] and skips public ones marked [NonSerialized]; here the first
            // keep their constructor value and the second are copied anyway.
            for (Type t = from.GetType(); t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        private static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null || v is string || v is Delegate || v.GetType().IsValueType)
                return v;
            if (map.TryGetValue(v, out object mapped))
                return mapped;
            if (v is Object)
                return v;
            Type t = v.GetType();
            if (v is Array arr)
            {
                Array copy = Array.CreateInstance(t.GetElementType(), arr.Length);
                map[v] = copy;
                for (int i = 0; i < arr.Length; i++)
                    copy.SetValue(CopyValue(arr.GetValue(i), map), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                map[v] = list;
                foreach (object item in (IList)v)
                    list.Add(CopyValue(item, map));
                return list;
            }
            // the game's own [Serializable] classes, not the framework's
            if (t.IsDefined(typeof(SerializableAttribute), false) && !t.IsGenericType && !t.Assembly.GetName().Name.StartsWith("System"))
            {
                object copy = Activator.CreateInstance(t, true);
                map[v] = copy;
                // Unlike Unity, which copies only public or [SerializeField] fields of a
                // [Serializable] class, this loop copies every field, private and [NonSerialized]
                // ones included.
                for (Type b = t; b != typeof(object); b = b.BaseType)
                    foreach (FieldInfo f in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(copy, CopyValue(f.GetValue(v), map));
                return copy;
            }
            // Any other reference, such as a Dictionary or a framework class, is shared between
            // the original and the copy in this stub. Unity does not serialize such fields at all,
            // so its copy keeps whatever its own constructor gave it.
            return v;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_activeSelf = true;
        // Set while Instantiate builds a copy, so its scripts wake once it is whole.
        internal bool m_building;

        public GameObject(string name)
        {
            this.name = name;
            m_components.Add(new Transform { m_gameObject = this });
            // Whose code asked for it: the host's `objects` lists what a plug-in made.
            MadeBy = new System.Diagnostics.StackTrace().GetFrames()
                .Select(f => f.GetMethod()?.DeclaringType?.Assembly)
                .Where(a => a != null && a != typeof(GameObject).Assembly).Distinct().ToArray();
        }

        /// <summary>Stand-in only: the assemblies whose code was running when this object was made, innermost first.</summary>
        public readonly Assembly[] MadeBy;

        public Transform transform => (Transform)m_components[0];
        // Camera.main is the camera tagged "MainCamera".
        public string tag { get; set; } = "Untagged";

        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy
            => !m_destroyed && m_activeSelf && (transform.m_parent == null || transform.m_parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_activeSelf == value)
                return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            ActivationChanged(was);
        }

        // Wakes or puts to sleep the tree whose active state went from `was` to what it is now.
        internal void ActivationChanged(bool was)
        {
            if (!was && activeInHierarchy)
                WakeTree();
            else if (was && !activeInHierarchy)
                SleepTree();
        }

        // Awake and OnEnable for every behaviour in this tree that is now active.
        internal void WakeTree()
        {
            if (!activeInHierarchy || m_building)
                return;
            foreach (Component c in m_components.ToArray())
                if (c is Behaviour b && b.Alive)
                    b.Activate();
            foreach (Transform child in transform.m_children.ToArray())
                child.gameObject.WakeTree();
        }

        internal void SleepTree()
        {
            foreach (Component c in m_components.ToArray())
                if (c is Behaviour b)
                    b.Deactivate();
            foreach (Transform child in transform.m_children.ToArray())
                if (child.gameObject.m_activeSelf)
                    child.gameObject.SleepTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (c is Behaviour b)
                b.Activate();
            return c;
        }

        public T GetComponent<T>() => (T)(object)Find(typeof(T));

        internal Component Find(Type type) => m_components.FirstOrDefault(c => c.Alive && type.IsInstanceOfType(c));

        public T[] GetComponents<T>() => m_components.Where(c => c.Alive && c is T).Cast<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);

        // Depth first, this object first; inactive objects only when asked.
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            Component c = includeInactive || activeInHierarchy ? Find(type) : null;
            foreach (Transform child in transform.m_children)
                c ??= child.gameObject.GetComponentInChildren(type, includeInactive);
            return c;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            if (includeInactive || activeInHierarchy)
                list.AddRange(GetComponents<T>());
            foreach (Transform child in transform.m_children)
                list.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return list.ToArray();
        }

        public T GetComponentInParent<T>() => (T)(object)GetComponentInParent(typeof(T));

        // This object first, then up the parents; active objects only.
        public Component GetComponentInParent(Type type)
        {
            for (Transform t = transform; t != null; t = t.m_parent)
                if (t.gameObject.activeInHierarchy && t.gameObject.Find(type) is Component c)
                    return c;
            return null;
        }

        public T[] GetComponentsInParent<T>()
        {
            var list = new List<T>();
            for (Transform t = transform; t != null; t = t.m_parent)
                if (t.gameObject.activeInHierarchy)
                    list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().m_bounds = Primitive.BoundsOf(type);
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                // Cylinder falls into this default and gets a MeshCollider in this stub, unlike
                // Unity, whose cylinder primitive gets a CapsuleCollider.
                default: go.AddComponent<MeshCollider>(); break;
            }
            return go;
        }

        // New objects with new components of the same types, every original mapped to its copy.
        internal static GameObject CloneTree(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name) { m_building = true, m_activeSelf = src.m_activeSelf, tag = src.tag, hideFlags = src.hideFlags };
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.CopyLocal(src.transform);
            foreach (Component c in src.m_components)
            {
                if (c is Transform || !c.Alive)
                    continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.m_gameObject = go;
                go.m_components.Add(copy);
                if (c is Behaviour b)
                    ((Behaviour)copy).m_enabled = b.m_enabled;
                map[c] = copy;
            }
            foreach (Transform child in src.transform.m_children)
            {
                Transform ct = CloneTree(child.gameObject, map).transform;
                ct.m_parent = go.transform;
                go.transform.m_children.Add(ct);
            }
            return go;
        }

        internal override void DestroyNow()
        {
            if (m_destroyed)
                return;
            foreach (Transform child in transform.m_children.ToArray())
                child.gameObject.DestroyNow();
            foreach (Component c in m_components.ToArray())
                if (!(c is Transform))
                    c.DestroyNow();
            Transform t = transform;
            t.m_parent?.m_children.Remove(t);
            t.m_parent = null;
            t.Forget();
            Forget();
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;

        public override string name
        {
            get => m_gameObject.name;
            set => m_gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive) => gameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public Component GetComponentInParent(Type type) => gameObject.GetComponentInParent(type);
        public T[] GetComponentsInParent<T>() => gameObject.GetComponentsInParent<T>();

        // A transform goes only with its object.
        internal override void DestroyNow()
        {
            if (m_destroyed || this is Transform)
                return;
            OnRemove();
            m_gameObject.m_components.Remove(this);
            Forget();
        }

        internal virtual void OnRemove() { }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        internal bool m_awoken;
        private bool m_onEnabled;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value)
                    return;
                m_enabled = value;
                if (value) Activate();
                else Deactivate();
            }
        }

        public bool isActiveAndEnabled => Alive && m_enabled && m_gameObject.activeInHierarchy;

        // Awake once, the first time the object is active; OnEnable each time it turns on.
        internal void Activate()
        {
            if (!m_gameObject.activeInHierarchy || m_gameObject.m_building)
                return;
            if (!m_awoken)
            {
                m_awoken = true;
                CallMessage("Awake");
            }
            if (Alive && m_enabled && !m_onEnabled && m_gameObject.activeInHierarchy)
            {
                m_onEnabled = true;
                CallMessage("OnEnable");
            }
        }

        internal void Deactivate()
        {
            if (!m_onEnabled)
                return;
            m_onEnabled = false;
            CallMessage("OnDisable");
        }

        // OnDestroy only for what woke up, as Unity does.
        internal override void OnRemove()
        {
            Deactivate();
            if (m_awoken)
                CallMessage("OnDestroy");
        }

        // Behaviours other than scripts get no messages.
        internal virtual void CallMessage(string name) { }
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        internal bool m_started;

        // A message method as Unity finds it: by name, without parameters, on the runtime type or
        // a base class, private ones included.
        internal static MethodInfo FindMessage(Type type, string name)
        {
            if (Messages.TryGetValue((type, name), out MethodInfo m))
                return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(mi => mi.Name == name && mi.GetParameters().Length == 0 && !mi.IsGenericMethod);
            return Messages[(type, name)] = m;
        }

        internal bool HasMessage(string name) => FindMessage(GetType(), name) != null;

        internal override void CallMessage(string name)
        {
            try
            {
                FindMessage(GetType(), name)?.Invoke(this, null);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                // Unity logs what a script throws and goes on with the frame
                Debug.LogException(e.InnerException);
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var so = (T)Activator.CreateInstance(typeof(T), true);
            MonoBehaviour.FindMessage(typeof(T), "Awake")?.Invoke(so, null);
            MonoBehaviour.FindMessage(typeof(T), "OnEnable")?.Invoke(so, null);
            return so;
        }
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        private Vector3 m_localPosition;
        private Quaternion m_localRotation = Quaternion.identity;
        private Vector3 m_localScale = Vector3.one;

        public Transform parent => m_parent;

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_parent)
                return;
            bool wasActive = m_gameObject.activeInHierarchy;
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                m_localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            m_gameObject.ActivationChanged(wasActive);
        }


        // A child by name, or a path of names like "a/b".
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
                if (t != null && part.Length > 0)
                    t = t.m_children.FirstOrDefault(c => c.name == part);
            return t;
        }

        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }

        public Vector3 position
        {
            get => m_parent != null ? m_parent.localToWorldMatrix.MultiplyPoint3x4(m_localPosition) : m_localPosition;
            set => m_localPosition = m_parent != null ? m_parent.localToWorldMatrix.inverse.MultiplyPoint3x4(value) : value;
        }

        public Quaternion rotation
        {
            get => m_parent != null ? m_parent.rotation * m_localRotation : m_localRotation;
            set => m_localRotation = m_parent != null ? Quaternion.Inverse(m_parent.rotation) * value : value;
        }

        public Vector3 right => rotation * Vector3.right;
        public Vector3 forward => rotation * Vector3.forward;

        internal Vector3 lossyScale => m_parent != null ? Vector3.Scale(m_parent.lossyScale, m_localScale) : m_localScale;

        internal Matrix4x4 localToWorldMatrix
            => m_parent != null
                ? m_parent.localToWorldMatrix * Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale)
                : Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);

        internal void CopyLocal(Transform from)
        {
            m_localPosition = from.m_localPosition;
            m_localRotation = from.m_localRotation;
            m_localScale = from.m_localScale;
        }
    }

    public static class Resources
    {
        // Everything loaded, inactive objects included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().Where(o => o).ToArray();
    }
}
