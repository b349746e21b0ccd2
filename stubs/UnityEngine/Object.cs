// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// Behaviour, MonoBehaviour, Transform). Plain but real enough for the plug-in's UI code: a
// Transform hierarchy, components, activation with Awake on first activation, OnDestroy on
// Destroy, Unity's rule that a destroyed object equals null, and a deep-copying Instantiate.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        private string _name;

        /// <summary>
        /// Reading the name of a destroyed object still returns it in this stub, whereas Unity
        /// throws a MissingReferenceException.
        /// </summary>
        public virtual string name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// A destroyed object compares equal to null, as in Unity.
        /// </summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a);
            bool bNull = IsNull(b);
            if (aNull || bNull)
            {
                return aNull == bNull;
            }

            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object o)
        {
            return !IsNull(o);
        }

        public override bool Equals(object other)
        {
            return other is Object o ? this == o : (other == null && IsNull(this));
        }

        public override int GetHashCode()
        {
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        }

        private static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o.destroyed;
        }

        public override string ToString()
        {
            // Returns the bare name, while Unity's ToString adds the object's type in parentheses
            // after the name.
            return name;
        }

        /// <summary>
        /// Deferred to the end of the current frame, as in Unity.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!IsNull(obj))
            {
                EngineLoop.ScheduleDestroy(obj);
            }
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!IsNull(obj))
            {
                DestroyNow(obj);
            }
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in EngineLoop.AllObjects)
            {
                if (includeInactive || go.activeInHierarchy)
                {
                    // Only components are collected, so asking for GameObject finds nothing in
                    // this stub, whereas Unity's FindObjectsOfType returns the GameObjects
                    // themselves.
                    found.AddRange(go.GetComponents<T>());
                }
            }

            return found.ToArray();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null)
            {
                go.transform.root.gameObject.sceneHandle = -1;
            }
        }

        /// <summary>
        /// A Transform passed here is silently left alone, whereas Unity logs an error when asked
        /// to destroy a Transform component.
        /// </summary>
        internal static void DestroyNow(Object obj)
        {
            if (IsNull(obj))
            {
                return;
            }

            if (obj is GameObject go)
            {
                go.transform.DetachFromParent();
                go.DestroyTree();
            }
            else if (obj is Component c && !(c is Transform))
            {
                c.gameObject.components.Remove(c);
                c.DestroyComponent();
            }
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Instantiate((Object)original, parent, worldPositionStays);
        }

        /// <summary>
        /// Copies the GameObject with its children and components. References inside the copy that
        /// pointed at parts of the original point at the copied parts; Awake runs only once the
        /// copy is active in the hierarchy.
        /// </summary>
        public static Object Instantiate(Object original, Transform parent, bool worldPositionStays)
        {
            // The copy keeps the original's name here, whereas Unity names it with a "(Clone)"
            // suffix.
            GameObject source = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = source.CloneTree(map);
            foreach (Object cloned in map.Values)
            {
                if (cloned is Component component && !(component is Transform))
                {
                    RemapFields(component, map);
                }
            }

            copy.transform.SetParent(parent, worldPositionStays);
            copy.ActivateTree();
            return original is GameObject ? copy : map[original];
        }

        private static void RemapFields(Component component, Dictionary<Object, Object> map)
        {
            for (Type t = component.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(component);
                    if (value is Object target && map.TryGetValue(target, out Object mapped))
                    {
                        field.SetValue(component, mapped);
                    }
                    else if (value is Events.UnityEvent unityEvent)
                    {
                        // Persistent listeners travel with the copy, as in Unity.
                        field.SetValue(component, unityEvent.Copy());
                    }
                }
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal int sceneHandle;
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            sceneHandle = SceneManagement.SceneManager.ActiveHandle;
            bool isRect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            Transform t = isRect ? new RectTransform() : new Transform();
            t.gameObject = this;
            this.components.Add(t);
            transform = t;
            EngineLoop.AllObjects.Add(this);
            foreach (Type type in components)
            {
                if (type != typeof(RectTransform) && type != typeof(Transform))
                {
                    AddComponent(type);
                }
            }
        }

        public Transform transform { get; private set; }

        public GameObject gameObject => this;

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only activation does any work here: no OnEnable runs when an object is activated and no
        /// OnDisable when it is deactivated, though Unity calls both.
        /// </summary>
        public void SetActive(bool value)
        {
            if (_activeSelf == value)
            {
                return;
            }

            _activeSelf = value;
            if (value)
            {
                ActivateTree();
            }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>
        /// Only Awake runs for a behaviour added to an active object; Unity would also call its
        /// OnEnable.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (activeInHierarchy && component is MonoBehaviour mb)
            {
                mb.RunAwake();
            }

            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T match)
                {
                    return match;
                }
            }

            return default;
        }

        public T[] GetComponents<T>()
        {
            var result = new List<T>();
            foreach (Component c in components)
            {
                if (c is T match)
                {
                    result.Add(match);
                }
            }

            return result.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            CollectInChildren(this, includeInactive, result);
            return result.ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy)
                {
                    continue;
                }

                T match = t.gameObject.GetComponent<T>();
                if (match != null)
                {
                    return match;
                }
            }

            return default;
        }

        private static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }

            foreach (Component c in go.components)
            {
                if (c is T match)
                {
                    result.Add(match);
                }
            }

            foreach (Transform child in go.transform.children.ToArray())
            {
                CollectInChildren(child.gameObject, includeInactive, result);
            }
        }

        /// <summary>
        /// Runs Awake, parents first, on every component that is now active in the hierarchy and
        /// has not woken yet.
        /// </summary>
        internal void ActivateTree()
        {
            if (!activeInHierarchy || destroyed)
            {
                return;
            }

            foreach (Component c in components.ToArray())
            {
                if (c is MonoBehaviour mb && !mb.awoken && !mb.destroyed)
                {
                    mb.RunAwake();
                }
            }

            foreach (Transform child in transform.children.ToArray())
            {
                child.gameObject.ActivateTree();
            }
        }

        internal void DestroyTree()
        {
            if (destroyed)
            {
                return;
            }

            foreach (Transform child in transform.children.ToArray())
            {
                child.gameObject.DestroyTree();
            }

            foreach (Component c in components.ToArray())
            {
                c.DestroyComponent();
            }

            destroyed = true;
            EngineLoop.AllObjects.Remove(this);
        }

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name, transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            copy._activeSelf = _activeSelf;
            copy.transform.CopyValuesFrom(transform);
            map[this] = copy;
            map[transform] = copy.transform;
            foreach (Component c in components)
            {
                if (c is Transform)
                {
                    continue;
                }

                // MemberwiseClone copies every field, including private and non-serialized ones,
                // and leaves reference-type values such as lists shared with the original. Unity's
                // Instantiate copies only serialized fields and gives the copy its own
                // collections.
                Component clone = c.ShallowCopy();
                clone.gameObject = copy;
                clone.destroyed = false;
                if (clone is MonoBehaviour mb)
                {
                    mb.awoken = false;
                }

                copy.components.Add(clone);
                map[c] = clone;
            }

            foreach (Transform child in transform.children)
            {
                GameObject childCopy = child.gameObject.CloneTree(map);
                childCopy.transform.SetParent(copy.transform, false);
            }

            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);

        internal Component ShallowCopy()
        {
            return (Component)MemberwiseClone();
        }

        internal virtual void DestroyComponent()
        {
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field, so switching it calls no OnEnable or OnDisable, unlike Unity's enabled
        /// property.
        /// </summary>
        public bool enabled = true;

        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Awake, Update, OnDestroy and OnRectTransformDimensionsChange are found by name, at any
    /// access level, as Unity does.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;

        internal void RunAwake()
        {
            awoken = true;
            EngineLoop.Behaviours.Add(this);
            EngineLoop.Invoke(this, "Awake");
        }

        internal override void DestroyComponent()
        {
            if (destroyed)
            {
                return;
            }

            EngineLoop.Behaviours.Remove(this);
            if (awoken)
            {
                awoken = false;
                EngineLoop.Invoke(this, "OnDestroy");
            }

            destroyed = true;
        }
    }
}
