// Stand-in for Unity: objects, GameObjects, components and transforms, with Unity's lifetime rules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsInactive
    {
        Exclude,
        Include
    }

    public class Object
    {
        internal bool destroyed;

        private string objectName = string.Empty;

        public string name
        {
            get => this is Component component && component.owner != null ? component.owner.name : objectName;
            set
            {
                // As in Unity, naming a component names its GameObject.
                if (this is Component component && component.owner != null)
                {
                    component.owner.name = value;
                }
                else
                {
                    objectName = value;
                }
            }
        }

        public static implicit operator bool(Object exists) => !IsNull(exists);
        public static bool operator ==(Object x, Object y) => IsNull(x) ? IsNull(y) : !IsNull(y) && ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !(x == y);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => base.GetHashCode();
        /// <summary>
        /// ToString gives only the name here, while Unity's appends the type in parentheses, such
        /// as "Cube (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => name;

        private static bool IsNull(Object value) => ReferenceEquals(value, null) || value.destroyed;

        public static void Destroy(Object obj)
        {
            if (!IsNull(obj))
            {
                Engine.Destroy(obj);
            }
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                // Any other object is copied shallowly with MemberwiseClone, so its reference
                // fields stay shared and its name is unchanged; Unity makes a full copy and adds a
                // (Clone) suffix to the name.
                Object copy = (Object)original.MemberwiseClone();
                copy.destroyed = false;
                return (T)copy;
            }

            GameObject clone = Engine.CloneHierarchy(source, parent);
            if (original is GameObject)
            {
                return (T)(Object)clone;
            }

            int index = source.components.IndexOf((Component)(Object)original);
            return (T)(Object)clone.components[index];
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude).FirstOrDefault();

        /// <summary>
        /// Only the components of registered objects are searched, so asking for GameObject finds
        /// nothing here, unlike Unity, which returns the GameObjects; this stub also takes no sort
        /// mode.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            bool include = findObjectsInactive == FindObjectsInactive.Include;
            return Engine.AllObjects()
                .Where(g => include || g.activeInHierarchy)
                .SelectMany(g => g.components)
                .OfType<T>()
                .ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            // The instance is named after its type here; Unity leaves the name of a new instance
            // empty.
            T instance = new T { name = typeof(T).Name };
            Engine.SendMessage(instance, "Awake");
            Engine.SendMessage(instance, "OnEnable");
            return instance;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Contains(typeof(RectTransform));
            transform = rect ? new RectTransform() : new Transform();
            Attach(transform);
            Engine.Register(this);
            foreach (Type type in components.Where(t => t != typeof(RectTransform) && t != typeof(Transform)))
            {
                AddComponent(type);
            }
        }

        public Transform transform { get; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value)
            {
                return;
            }

            bool wasActive = activeInHierarchy;
            active = value;
            Engine.ActivationChanged(this, wasActive);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type)
        {
            // As in Unity, an object holds one renderer.
            if (typeof(Renderer).IsAssignableFrom(type) && GetComponent(typeof(Renderer)) != null)
            {
                Debug.LogError("Can't add " + type.Name + " to " + name + ": it already has a renderer.", this);
                return null;
            }

            Component component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            foreach (RequireComponent required in type.GetCustomAttributes<RequireComponent>(true))
            {
                if (GetComponent(required.m_Type0) == null)
                {
                    AddComponent(required.m_Type0);
                }
            }

            Engine.ComponentAdded(component);
            return component;
        }

        internal void Attach(Component component)
        {
            component.owner = this;
            components.Add(component);
        }

        internal Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault(c => !((Component)(object)c).destroyed);
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject node, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !node.activeInHierarchy)
            {
                return;
            }

            found.AddRange(node.components.OfType<T>().Where(c => !((Component)(object)c).destroyed));
            foreach (Transform child in node.transform.children)
            {
                Collect(child.gameObject, includeInactive, found);
            }
        }
    }

    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public T GetComponent<T>() => owner.GetComponent<T>();
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value)
                {
                    return;
                }

                isEnabled = value;
                Engine.EnabledChanged(this);
            }
        }

        internal bool isActiveAndEnabled => isEnabled && !destroyed && owner != null && owner.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                routine.finished = true;
            }
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        private Vector3 storedLocalPosition;

        internal Vector3 localPosition
        {
            get => GetLocalPosition();
            set => SetLocalPosition(value);
        }

        internal Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Transform parent => parentTransform;

        public Transform root => parentTransform == null ? this : parentTransform.root;

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 world = position;
            Quaternion worldRotation = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            // Only position and rotation are kept; Unity also adjusts localScale so that the world
            // scale stays, which this stub does not do.
            if (worldPositionStays)
            {
                position = world;
                rotation = worldRotation;
            }
        }

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parentTransform == null ? local : parentTransform.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = parentTransform == null ? point : parentTransform.InverseTransformPoint(point);
            Vector3 unrotated = Quaternion.Inverse(localRotation) * (local - localPosition);
            return new Vector3(Divide(unrotated.x, localScale.x), Divide(unrotated.y, localScale.y), Divide(unrotated.z, localScale.z));
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 TransformVector(Vector3 vector) => TransformPoint(vector) - TransformPoint(Vector3.zero);

        public bool IsChildOf(Transform parent)
        {
            for (Transform node = this; node != null; node = node.parentTransform)
            {
                if (node == parent)
                {
                    return true;
                }
            }

            return false;
        }

        public void SetAsLastSibling()
        {
            if (parentTransform != null)
            {
                parentTransform.children.Remove(this);
                parentTransform.children.Add(this);
            }
        }

        internal virtual Vector3 GetLocalPosition() => storedLocalPosition;
        internal virtual void SetLocalPosition(Vector3 value) => storedLocalPosition = value;

        private static float Divide(float value, float scale) => Math.Abs(scale) < 1e-8f ? 0f : value / scale;
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal object waitingFor;
        internal bool finished;
    }

    public class YieldInstruction
    {
    }

    public class AsyncOperation : YieldInstruction
    {
        internal bool isDone;
    }
}
