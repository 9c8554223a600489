// Stand-in for Unity's scene objects (UnityEngine): Object, GameObject, Component, Transform
// and MonoBehaviour. Destroyed objects compare equal to null, transforms form a parent
// chain, and AddComponent calls Awake as Unity does. Only the members the plug-in and its
// start use.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }

        /// <summary>
        /// Destruction happens at once here; Unity defers Destroy to the end of the current frame
        /// and only DestroyImmediate acts immediately.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            obj.destroyed = true;
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed() { }

        // Unity's null check: a destroyed object reads as null.
        private static bool Alive(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) =>
            Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public int layer;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform => (Transform)components[0];

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour) PlayerLoop.Added(behaviour);
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in components)
                if (c is T found && c) return found;
            return null;
        }

        internal override void OnDestroyed()
        {
            transform.parent?.children.Remove(transform);
            foreach (var child in transform.children.ToArray()) Destroy(child.gameObject);
            foreach (var c in components.ToArray()) Destroy(c);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        /// <summary>
        /// The includeInactive flag is ignored, because objects in this stub have no inactive
        /// state, so every live component down the hierarchy is returned.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            Collect(transform, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, List<T> found) where T : class
        {
            foreach (var c in t.gameObject.components)
                if (c is T item && c) found.Add(item);
            foreach (var child in t.children) Collect(child, found);
        }

        /// <summary>The nearest component of the type on this object or up its parent chain.</summary>
        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }

        internal override void OnDestroyed() => gameObject.components.Remove(this);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => parentTransform;

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            var position = this.position;
            var rotation = this.rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            // Only world position and rotation are kept here; Unity also adjusts localScale so
            // that the world scale survives the new parent.
            if (!worldPositionStays) return;
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parent == null ? local : parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain field in the stub, so changing it never calls OnEnable or OnDisable,
        /// which Unity's property does on a MonoBehaviour.
        /// </summary>
        public bool enabled = true;
    }

    /// <summary>The messages Awake, Start, LateUpdate and OnDestroy are found by name, as Unity finds them.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        internal void Send(string message)
        {
            var method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, Type.EmptyTypes, null);
            // Unity logs an exception thrown by a message and goes on with the frame.
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal override void OnDestroyed()
        {
            Send("OnDestroy");
            PlayerLoop.Removed(this);
            base.OnDestroyed();
        }
    }
}
