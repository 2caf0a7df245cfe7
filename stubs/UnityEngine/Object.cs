// Stand-in for the Unity engine's object model (UnityEngine.CoreModule): objects, the scene
// hierarchy, the MonoBehaviour lifecycle, coroutines and the frame loop that the host drives.
// Plain: nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization;

namespace UnityEngine
{
    public enum HideFlags { None, HideAndDontSave }

    public enum PrimitiveType { Cube }

    public class Object
    {
        private static int s_nextId;
        private static readonly List<Object> s_pendingDestroy = new List<Object>();
        private readonly int m_id = ++s_nextId;
        private string m_name = "";
        internal bool m_destroyed;

        public virtual string name { get { return m_name; } set { m_name = value; } }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() { return m_id; }
        public override int GetHashCode() { return m_id; }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && IsNull(this); }

        private static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.m_destroyed; }
        public static bool operator ==(Object a, Object b) { return IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }

        /// <summary>
        /// Does nothing in this stub, unlike Unity, which keeps the object when a new scene loads,
        /// so UnloadScene destroys these objects along with everything else.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return GameObject.s_all.Where(go => go.activeInHierarchy).SelectMany(go => go.m_components.OfType<T>()).ToArray();
        }

        /// <summary>Destroys at the end of the current frame.</summary>
        public static void Destroy(Object obj)
        {
            if (!IsNull(obj) && !s_pendingDestroy.Contains(obj)) s_pendingDestroy.Add(obj);
        }

        internal static void DestroyPending()
        {
            Object[] pending = s_pendingDestroy.ToArray();
            s_pendingDestroy.Clear();
            foreach (Object obj in pending) DestroyImmediate(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.m_children.ToArray()) DestroyImmediate(child.gameObject);
                foreach (Component component in go.m_components.ToArray())
                {
                    Host.Dispose(component);
                    component.m_destroyed = true;
                }
                go.transform.Attach(null);
                GameObject.s_all.Remove(go);
            }
            else if (obj is Component component && !(obj is Transform))
            {
                Host.Dispose(component);
                component.gameObject.m_components.Remove(component);
            }
            obj.m_destroyed = true;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject go) return (T)(Object)CloneHierarchy(go, null);
            // For a Component this makes a lone copy with no GameObject, unlike Unity, which
            // clones the component's whole GameObject and returns the copied component.
            var copy = (T)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, copy, new Dictionary<Object, Object> { { original, copy } });
            copy.name = original.name + "(Clone)";
            return copy;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Only a GameObject can be cloned here; a Component gives null from the cast, where
            // Unity would clone its GameObject under the parent.
            return (T)(Object)CloneHierarchy(original as GameObject, parent);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject copy = CloneHierarchy(original as GameObject, null, false);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            Host.Refresh(copy);
            return (T)(Object)copy;
        }

        private static GameObject CloneHierarchy(GameObject original, Transform parent, bool start = true)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(original, map);
            copy.name = original.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map);
            copy.transform.Attach(parent);
            if (start) Host.Refresh(copy);
            return copy;
        }

        private static GameObject CopyTree(GameObject original, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name) { m_activeSelf = original.m_activeSelf };
            map[original] = copy;
            map[original.transform] = copy.transform;
            foreach (Component component in original.m_components.Skip(1))
            {
                var clone = (Component)Activator.CreateInstance(component.GetType(), true);
                clone.m_gameObject = copy;
                copy.m_components.Add(clone);
                map[component] = clone;
            }
            foreach (Transform child in original.transform.m_children)
                CopyTree(child.gameObject, map).transform.Attach(copy.transform);
            return copy;
        }

        /// <summary>
        /// Copies the serialized state: every field below Component/Object that is not
        /// [NonSerialized]. References into the copied hierarchy point at the copies; lists, arrays
        /// and [Serializable] plain classes are copied deeply.
        /// </summary>
        private static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            // Copies private fields even without [SerializeField], including auto-property backing
            // fields, unlike Unity, which copies only fields it serializes.
            for (Type t = source.GetType(); t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!field.IsNotSerialized) field.SetValue(target, CopyValue(field.GetValue(source), map));
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object obj:
                    return map.TryGetValue(obj, out Object mapped) ? mapped : obj;
                case Array array:
                    var arrayCopy = (Array)array.Clone();
                    for (int i = 0; i < array.Length; i++) arrayCopy.SetValue(CopyValue(array.GetValue(i), map), i);
                    return arrayCopy;
                case IList list when value.GetType().IsGenericType:
                    var listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) listCopy.Add(CopyValue(item, map));
                    return listCopy;
            }
            Type type = value.GetType();
            if (!type.IsClass || !type.IsSerializable || (type.Namespace ?? "").StartsWith("System")) return value;
            object copy = FormatterServices.GetUninitializedObject(type);
            CopyFields(value, copy, map);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            m_components.Add(new Transform { m_gameObject = this });
            s_all.Add(this);
        }

        public Transform transform { get { return (Transform)m_components[0]; } }
        public bool activeSelf { get { return m_activeSelf; } }
        public bool activeInHierarchy { get { return m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        public void SetActive(bool value)
        {
            m_activeSelf = value;
            Host.Refresh(this);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.m_gameObject = this;
            m_components.Add(component);
            Host.Refresh(component);
            return component;
        }

        public T GetComponent<T>() { return m_components.OfType<T>().FirstOrDefault(); }
        public T[] GetComponents<T>() { return m_components.OfType<T>().ToArray(); }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return transform.Walk().Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.m_components.OfType<T>()).ToArray();
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.UnitCube();
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(new Shader { name = "Standard" }) { name = "Default-Material" };
            go.AddComponent<BoxCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject { get { return m_gameObject; } }
        public Transform transform { get { return m_gameObject.transform; } }
        public override string name { get { return m_gameObject.name; } set { m_gameObject.name = value; } }
        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;

        public bool enabled
        {
            get { return m_enabled; }
            set { m_enabled = value; Host.Refresh(this); }
        }

        public bool isActiveAndEnabled { get { return m_enabled && !m_destroyed && gameObject.activeInHierarchy; } }
    }

    public sealed class Coroutine { }

    public sealed class WaitForEndOfFrame { }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_awoken, m_onEnabled, m_started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Host.Step(this, routine);
            return new Coroutine();
        }
    }

    public class Transform : Component
    {
        [NonSerialized] internal Transform m_parent;
        [NonSerialized] internal readonly List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get { return m_parent; } }
        public int childCount { get { return m_children.Count; } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 right { get { return rotation * Vector3.right; } }

        public Vector3 position
        {
            get { return m_parent == null ? localPosition : m_parent.TransformPoint(localPosition); }
            set { localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return m_parent == null ? localRotation : m_parent.rotation * localRotation; }
            set { localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        }

        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
            set { rotation = Quaternion.Euler(value); }
        }

        public Transform GetChild(int index) { return m_children[index]; }
        /// <summary>
        /// Matches only a direct child by exact name, unlike Unity, where the name may be a
        /// slash-separated path into deeper descendants.
        /// </summary>
        public Transform Find(string n) { return m_children.FirstOrDefault(c => c.name == n); }
        public bool IsChildOf(Transform other) { return this == other || (m_parent != null && m_parent.IsChildOf(other)); }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Attach(newParent);
            // Only world position and rotation are restored here, whereas Unity also adjusts
            // localScale to keep the world scale.
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
            Host.Refresh(gameObject);
        }

        internal void Attach(Transform newParent)
        {
            m_parent?.m_children.Remove(this);
            m_parent = newParent;
            newParent?.m_children.Add(this);
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, point);
            return m_parent == null ? inParent : m_parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            if (m_parent != null) point = m_parent.InverseTransformPoint(point);
            Vector3 local = Quaternion.Inverse(localRotation) * (point - localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        internal IEnumerable<Transform> Walk()
        {
            yield return this;
            foreach (Transform child in m_children.ToArray())
                foreach (Transform descendant in child.Walk()) yield return descendant;
        }
    }

    /// <summary>
    /// The engine's side of the player loop. The host calls <see cref="RunFrame"/> once a frame.
    /// </summary>
    public static class Host
    {
        private static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> Messages = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();
        private static readonly List<KeyValuePair<MonoBehaviour, IEnumerator>> Coroutines = new List<KeyValuePair<MonoBehaviour, IEnumerator>>();

        public static void RunFrame()
        {
            Time.Advance();
            GL.Vertices.Clear();
            // Only Start, Update and OnRenderObject are sent here; Unity's other frame messages
            // such as FixedUpdate and LateUpdate never run in this stub.
            MonoBehaviour[] behaviours = GameObject.s_all.ToArray().SelectMany(go => go.m_components.OfType<MonoBehaviour>()).ToArray();
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (!behaviour.isActiveAndEnabled) continue;
                if (!behaviour.m_started)
                {
                    behaviour.m_started = true;
                    Send(behaviour, "Start");
                }
                if (behaviour.isActiveAndEnabled) Send(behaviour, "Update");
            }
            ResumeCoroutines(false);
            foreach (Camera camera in Object.FindObjectsOfType<Camera>().Where(c => c.enabled))
            {
                Camera.current = camera;
                foreach (MonoBehaviour behaviour in behaviours)
                    if (behaviour.isActiveAndEnabled) Send(behaviour, "OnRenderObject");
                Camera.current = null;
            }
            ResumeCoroutines(true);
            // Pending destroys run after rendering and end-of-frame coroutines here, whereas Unity
            // destroys after the Update loop but before rendering.
            Object.DestroyPending();
            Input.EndFrame();
        }

        /// <summary>Unloads the scene: destroys every object and forgets this frame's input.</summary>
        public static void UnloadScene()
        {
            foreach (GameObject go in GameObject.s_all.Where(go => go.transform.parent == null).ToArray()) Object.DestroyImmediate(go);
            Coroutines.Clear();
            Object.DestroyPending();
            Input.KeysHeld.Clear();
            Input.EndFrame();
            Time.timeScale = 1f;
        }

        internal static void Step(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine.MoveNext()) Coroutines.Add(new KeyValuePair<MonoBehaviour, IEnumerator>(owner, routine));
        }

        private static void ResumeCoroutines(bool endOfFrame)
        {
            // Any yielded value other than WaitForEndOfFrame, including a wait for seconds or
            // another coroutine, resumes on the next frame after Update, unlike Unity, which
            // honours the wait.
            foreach (var coroutine in Coroutines.Where(c => c.Value.Current is WaitForEndOfFrame == endOfFrame).ToArray())
            {
                Coroutines.Remove(coroutine);
                // The coroutine is dropped when its owner is only disabled, unlike Unity, where
                // disabling a behaviour leaves its coroutines running and only deactivating the
                // GameObject stops them.
                if (coroutine.Key.isActiveAndEnabled) Step(coroutine.Key, coroutine.Value);
            }
        }

        /// <summary>Runs Awake, OnEnable and OnDisable where a component's state has changed.</summary>
        internal static void Refresh(GameObject root)
        {
            foreach (Transform node in root.transform.Walk())
                foreach (Component component in node.gameObject.m_components.ToArray()) Refresh(component);
        }

        internal static void Refresh(Component component)
        {
            if (!(component is MonoBehaviour behaviour) || behaviour.m_destroyed) return;
            bool active = behaviour.gameObject.activeInHierarchy;
            if (active && !behaviour.m_awoken)
            {
                behaviour.m_awoken = true;
                Send(behaviour, "Awake");
            }
            bool enabled = active && behaviour.enabled && !behaviour.m_destroyed;
            if (enabled == behaviour.m_onEnabled) return;
            behaviour.m_onEnabled = enabled;
            Send(behaviour, enabled ? "OnEnable" : "OnDisable");
        }

        internal static void Dispose(Component component)
        {
            if (!(component is MonoBehaviour behaviour)) return;
            if (behaviour.m_onEnabled)
            {
                behaviour.m_onEnabled = false;
                Send(behaviour, "OnDisable");
            }
            if (behaviour.m_awoken) Send(behaviour, "OnDestroy");
        }

        private static void Send(MonoBehaviour behaviour, string message)
        {
            var key = new KeyValuePair<Type, string>(behaviour.GetType(), message);
            if (!Messages.TryGetValue(key, out MethodInfo method))
            {
                for (Type t = key.Key; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = method;
            }
            try
            {
                method?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                // The exception escapes RunFrame and ends the frame, unlike Unity, which logs an
                // exception thrown from a message and carries on.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }
}
