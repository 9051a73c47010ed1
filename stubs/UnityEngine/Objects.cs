// Stand-in for UnityEngine's object model: Object, GameObject, components, transforms, MonoBehaviour
// with its Awake/Update/OnDestroy and coroutines, Time, and the frame loop the stand-in game drives.
// Own code: the members the plugin and the stand-in game call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Game")]

namespace UnityEngine
{
    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public class Object
    {
        private string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }

        // A destroyed object compares equal to null, as in Unity.
        private static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override string ToString() => name;

        internal Object ShallowCopy() => (Object)MemberwiseClone();

        // Deferred to the end of the frame, or, made between frames, to the start of the next one.
        public static void Destroy(Object obj)
        {
            if (!Dead(obj)) Engine.pendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (Dead(obj)) return;
            switch (obj)
            {
                case GameObject go: go.DestroyTree(); break;
                case Component c:
                    c.gameObject.components.Remove(c);
                    c.Release();
                    break;
                default: obj.destroyed = true; break;
            }
        }

        /// <summary>
        /// Has an empty body in this stub, while in Unity it keeps the object alive when a new
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// Unity's version accepts any Object type. Here T must be a MonoBehaviour, and the results
        /// come only from the list of live behaviours.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : MonoBehaviour => Engine.behaviours.OfType<T>().Where(b => b.isActiveAndEnabled).ToArray();

        public static GameObject Instantiate(GameObject original, Transform parent = null)
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            // The whole tree is copied, then every reference to an object inside the tree is pointed at its copy.
            var map = new Dictionary<Object, Object>();
            GameObject root = CopyTree(original, map);
            foreach (Object o in map.Values)
                if (o is Component component && !(o is Transform)) Remap(component, map);
            root.name = original.name + "(Clone)";
            root.transform.SetParent(parent, false);   // which wakes the copy if it is active there
            return root;
        }

        // The copy stays inactive while its children join it, so nothing wakes before the references are mapped.
        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes)
            {
                layer = source.layer,
                activeSelf = false
            };
            map[source] = copy;
            map[source.transform] = copy.transform;
            Transform from = source.transform, to = copy.transform;
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            foreach (Component c in source.components)
            {
                if (c is Transform) continue;
                // Every field is copied as it stands, so lists and arrays are shared with the
                // source. Unity's Instantiate carries over only serialized fields.
                var clone = (Component)c.ShallowCopy();
                clone.gameObject = copy;
                copy.Attach(clone);
                map[c] = clone;
            }
            foreach (Transform child in from.children)
                CopyTree(child.gameObject, map).transform.SetParent(to, false);
            copy.activeSelf = source.activeSelf;
            return copy;
        }

        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (Type type = c.GetType(); type != typeof(Object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.GetValue(c) is Object o && map.TryGetValue(o, out Object mapped)) field.SetValue(c, mapped);
                }
            }
        }

        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public bool activeSelf { get; internal set; } = true;
        public int layer;
        public Transform transform { get; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
            foreach (Type type in components)
                if (type != typeof(RectTransform)) AddComponent(type);
        }

        public GameObject gameObject => this;

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only Awake runs in this stub, while Unity also calls OnEnable and OnDisable as an object
        /// is activated or deactivated.
        /// </summary>
        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            if (activeInHierarchy) AwakeTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            Attach(c);
            if (activeInHierarchy && c is MonoBehaviour b) b.WakeUp();
            return c;
        }

        internal void Attach(Component c)
        {
            components.Add(c);
            if (c is MonoBehaviour b)
            {
                b.awake = false;
                Engine.behaviours.Add(b);
            }
        }

        // Awake for every behaviour under this object that hasn't had it yet, as the object becomes active.
        internal void AwakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in components.ToArray())
                if (c is MonoBehaviour b && !b.awake) b.WakeUp();
            foreach (Transform child in transform.children.ToArray()) child.gameObject.AwakeTree();
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in components.ToArray()) c.Release();
            transform.SetParent(null, false);
            destroyed = true;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (c is T t) return t;
            return default;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in components)
                if (c is T t) found.Add(t);
            foreach (Transform child in transform.children) child.gameObject.Collect(found, includeInactive);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        internal virtual void Release() => destroyed = true;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field in this stub, while in Unity enabled is a property and changing it calls
        /// OnEnable or OnDisable.
        /// </summary>
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && !destroyed && gameObject.activeInHierarchy;
    }

    public class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awake;

        internal void WakeUp()
        {
            awake = true;
            Engine.Call(this, "Awake");
        }

        internal override void Release()
        {
            if (destroyed) return;
            destroyed = true;
            Engine.behaviours.Remove(this);
            if (awake) Engine.Call(this, "OnDestroy");
        }

        // The first step runs at once, the rest one step a frame after the Updates.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The value each step yields is ignored, so null, WaitForSeconds and a nested routine
            // all wait exactly one frame, unlike Unity. This stub also has no StopCoroutine.
            var coroutine = new Coroutine { owner = this, routine = routine };
            if (routine.MoveNext()) Engine.coroutines.Add(coroutine);
            return coroutine;
        }
    }

    public class Transform : Component
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => parentTransform;

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            if (worldPositionStays)
            {
                Vector3 position = this.position, scale = lossyScale;
                Quaternion rotation = this.rotation;
                Attach(newParent);
                this.position = position;
                this.rotation = rotation;
                Vector3 parentScale = newParent != null ? newParent.lossyScale : Vector3.one;
                localScale = new Vector3(scale.x / parentScale.x, scale.y / parentScale.y, scale.z / parentScale.z);
            }
            else Attach(newParent);
            if (!gameObject.destroyed) gameObject.AwakeTree();
        }

        private void Attach(Transform newParent)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }

        public Matrix4x4 localToWorldMatrix =>
            (parentTransform != null ? parentTransform.localToWorldMatrix : Matrix4x4.identity) * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => localToWorldMatrix.MultiplyPoint3x4(Vector3.zero);
            set => localPosition = parentTransform != null ? parentTransform.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => parentTransform != null ? parentTransform.rotation * localRotation : localRotation;
            set => localRotation = parentTransform != null ? Quaternion.Inverse(parentTransform.rotation) * value : value;
        }

        public Vector3 lossyScale => parentTransform != null ? Vector3.Scale(parentTransform.lossyScale, localScale) : localScale;

        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
        public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => parentTransform != null ? parentTransform.children.IndexOf(this) : 0;

        public void SetSiblingIndex(int index)
        {
            if (parentTransform == null) return;
            List<Transform> siblings = parentTransform.children;
            siblings.Remove(this);
            siblings.Insert(Math.Clamp(index, 0, siblings.Count), this);
        }

        // A child by name, or by a path of names such as "Controls/Slider".
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.Find(c => c.name == part);
                if (current == null) return null;
            }
            return current;
        }
    }

    public class RectTransform : Transform { }

    public static class Time
    {
        public static float time => (float)timeAsDouble;
        public static double timeAsDouble { get; internal set; }
        /// <summary>
        /// Always equal to time, because this stub has no time scale. Both come from the frame
        /// count at 60 frames a second and not from a clock.
        /// </summary>
        public static float unscaledTime => time;
        public static int frameCount { get; internal set; }
    }

    // Not Unity's: the frame loop that the stand-in game runs, 60 frames a second. Each frame carries out
    // the Destroy calls made between frames (by a typed command), advances Time, runs Update on every live,
    // active and enabled behaviour, steps the coroutines, then carries out the frame's Destroy calls.
    public static class Engine
    {
        public const int FrameRate = 60;
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        public static void Frame()
        {
            DestroyPending();
            Time.frameCount++;
            Time.timeAsDouble = (double)Time.frameCount / FrameRate;
            // Unity calls Start before a behaviour's first Update, but this loop never calls
            // Start.
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (b.isActiveAndEnabled && b.awake) Call(b, "Update");
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (!coroutines.Contains(c)) continue;
                // Disabling the owner ends its coroutines in this stub. Unity keeps a disabled
                // behaviour's coroutines running and stops them only when its object is
                // deactivated or destroyed.
                bool alive = c.owner.isActiveAndEnabled;
                try { alive = alive && c.routine.MoveNext(); }
                catch (Exception e) { alive = false; Console.WriteLine($"Exception in a coroutine of {c.owner.name}: {e}"); }
                if (!alive) coroutines.Remove(c);
            }
            DestroyPending();
        }

        private static void DestroyPending()
        {
            foreach (Object o in pendingDestroy.ToArray()) Object.DestroyImmediate(o);
            pendingDestroy.Clear();
        }

        // Runs one of Unity's messages (Awake, Update, OnDestroy) if the behaviour has it; an exception
        // is printed and the game goes on.
        internal static void Call(MonoBehaviour b, string message)
        {
            if (!messages.TryGetValue((b.GetType(), message), out MethodInfo method))
            {
                for (Type t = b.GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(b.GetType(), message)] = method;
            }
            try { method?.Invoke(b, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"Exception in {b.GetType().Name}.{message}: {e.InnerException}"); }
        }
    }
}
