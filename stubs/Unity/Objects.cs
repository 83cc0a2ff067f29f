// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// Transform, MonoBehaviour and the coroutine yield instructions). Not Unity's code: written from
// what the project's scripts call; UnityStandIn.Engine does the engine's part.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityStandIn;

namespace UnityEngine
{
    public class Object
    {
        string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }

        /// <summary>False for null and for destroyed objects, as in Unity.</summary>
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Cloner.Instantiate(original, parent);
        /// <summary>
        /// worldPositionStays is dropped, so both overloads clone the same way; in Unity it decides
        /// whether the clone keeps its world placement or its local one.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Cloner.Instantiate(original, parent);
        public static void Destroy(Object obj) => Engine.Destroy(obj);
        /// <summary>
        /// Does nothing in this stub; in Unity it keeps the object from being destroyed when a new
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
        public static T FindObjectOfType<T>() where T : Object => Engine.Find<T>();
        /// <summary>
        /// Gives the bare name; Unity's Object.ToString adds the type in parentheses after the
        /// name.
        /// </summary>
        public override string ToString() => name;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject(string name) : this(name, true) { }

        internal GameObject(string name, bool active)
        {
            this.name = name;
            this.active = active;
            // Every object gets a RectTransform here; in Unity a new GameObject gets a plain
            // Transform.
            var t = new RectTransform();
            t.gameObject = this;
            components.Add(t);
            Engine.objects.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value || destroyed)
                return;
            var was = activeInHierarchy;
            active = value;
            Engine.ActivationChanged(this, was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T), true);

        internal Component AddComponent(Type type, bool fillDefaults)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            if (fillDefaults)
                Serialization.FillDefaults(c, 0);
            c.gameObject = this;
            components.Add(c);
            if (activeInHierarchy && c is MonoBehaviour m)
                Engine.Enable(m);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.GetComponent<T>();
                if (c != null)
                    return c;
            }
            return default;
        }

        /// <summary>Searches this object and its active descendants, depth first.</summary>
        public T GetComponentInChildren<T>()
        {
            if (!gameObject.activeInHierarchy)
                return default;
            var c = GetComponent<T>();
            if (c != null)
                return c;
            foreach (var child in transform.children)
            {
                c = child.GetComponentInChildren<T>();
                if (c != null)
                    return c;
            }
            return default;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;

        public Transform parent { get => parentTransform; set => SetParent(value); }

        public void SetParent(Transform parent) => SetParent(parent, true);

        /// <summary>
        /// worldPositionStays is ignored here; in Unity it chooses whether the world placement or
        /// the local placement is kept when reparenting.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            var was = gameObject.activeInHierarchy;
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
            Engine.ActivationChanged(gameObject, was);
        }

        public int GetSiblingIndex() => parent == null ? 0 : parent.children.IndexOf(this);
    }

    public class RectTransform : Transform
    {
        [SerializeField] Vector2 m_AnchoredPosition;
        public Vector2 anchoredPosition { get => m_AnchoredPosition; set => m_AnchoredPosition = value; }
    }

    public class MonoBehaviour : Component
    {
        internal bool awoken, started, enabledNow;

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal bool done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; private set; }
        internal event Action<AsyncOperation> completed;

        internal void Complete()
        {
            isDone = true;
            completed?.Invoke(this);
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecuteInEditMode : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute { }
}
