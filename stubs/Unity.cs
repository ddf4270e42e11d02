// Stand-in for the Unity engine (UnityEngine, UnityEngine.Events, UnityEngine.UI,
// UnityEngine.EventSystems): objects, components, the hierarchy, the clock and the frame loop,
// without rendering or layout.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    /// <summary>
    /// One static list of GameObjects is shared by Find, FindObjectsOfType and Engine, which sends
    /// Awake, Update, OnDestroy and OnApplicationQuit to components by reflection.
    /// </summary>
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        public static implicit operator bool(Object item)
        {
            return !ReferenceEquals(item, null) && !item.destroyed;
        }

        public static void Destroy(Object item)
        {
            // Unlike Unity, which destroys at the end of the frame and also removes a single
            // component when given one, this acts at once and does nothing for anything but a
            // GameObject.
            if (item is GameObject gameObject) gameObject.Destroy();
        }

        /// <summary>
        /// Clones the original's whole GameObject under parent and returns the clone's matching
        /// component.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Component
        {
            GameObject copy = original.gameObject.Clone(parent);
            return (T)copy.components[original.gameObject.components.IndexOf(original)];
        }

        public static T[] FindObjectsOfType<T>()
        {
            return GameObject.all.Where(item => item && item.activeInHierarchy).SelectMany(item => item.components.OfType<T>()).ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            all.Add(this);
            transform = (Transform)AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform { get; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // Only the flag changes; Unity would also send OnEnable or OnDisable.
            active = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>
        /// As the engine does, Awake runs as soon as the component is added.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            Engine.Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default(T);
            T found = GetComponent<T>();
            foreach (Transform child in transform.children)
                if (found == null) found = child.gameObject.GetComponentInChildren<T>(includeInactive);
            return found;
        }

        public T GetComponentInParent<T>()
        {
            for (Transform item = transform; item != null; item = item.parent)
            {
                T found = item.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        public static GameObject Find(string name)
        {
            return all.FirstOrDefault(item => item && item.activeInHierarchy && item.name == name);
        }

        /// <summary>
        /// Destroys the children first, runs OnDestroy of each behaviour and detaches the object.
        /// </summary>
        internal void Destroy()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Destroy();
            destroyed = true;
            foreach (Component component in components)
            {
                component.destroyed = true;
                Engine.Send(component, "OnDestroy");
            }
            transform.SetParent(null, false);
            all.Remove(this);
        }

        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(name, transform.GetType());
            copy.active = active;
            copy.transform.SetParent(parent, false);
            foreach (Component component in components.Skip(1))
            {
                // Unlike Unity, these copies get no Awake, and as shallow MemberwiseClone copies
                // they share reference fields, such as a Button's onClick listeners, with the
                // original.
                Component clone = component.Copy();
                clone.gameObject = copy;
                copy.components.Add(clone);
            }
            foreach (Transform child in transform.children) child.gameObject.Clone(copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return gameObject.GetComponentInChildren<T>(includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            return gameObject.GetComponentInParent<T>();
        }

        internal Component Copy()
        {
            return (Component)MemberwiseClone();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public int childCount => children.Count;

        public Transform GetChild(int index)
        {
            return children[index];
        }

        public void SetParent(Transform value, bool worldPositionStays)
        {
            if (parent != null) parent.children.Remove(this);
            parent = value;
            if (value != null) value.children.Add(this);
        }

        /// <summary>
        /// Follows a path of child names such as "Group/Online"; inactive children count too.
        /// </summary>
        public Transform Find(string path)
        {
            Transform item = this;
            foreach (string part in path.Split('/'))
                if ((item = item.children.FirstOrDefault(child => child.name == part)) == null) return null;
            return item;
        }

        public int GetSiblingIndex()
        {
            // A root gives 0 here, while Unity gives its index among the scene's roots.
            return parent == null ? 0 : parent.children.IndexOf(this);
        }

        public void SetSiblingIndex(int index)
        {
            parent.children.Remove(this);
            parent.children.Insert(Math.Min(index, parent.children.Count), this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    /// <summary>
    /// Stand-in only: the engine's player loop, which the example and the tests drive.
    /// </summary>
    public static class Engine
    {
        /// <summary>
        /// One frame: Update of every enabled behaviour whose object is active in the hierarchy.
        /// </summary>
        public static void Frame()
        {
            // Start and OnEnable, which Unity sends before a behaviour's first Update, are never
            // sent here.
            foreach (GameObject item in GameObject.all.ToArray())
                foreach (Component component in item.components.ToArray())
                    if (item && item.activeInHierarchy && component is Behaviour behaviour && behaviour && behaviour.enabled) Send(component, "Update");
        }

        public static void Quit()
        {
            foreach (GameObject item in GameObject.all.ToArray())
                foreach (Component component in item.components.ToArray()) Send(component, "OnApplicationQuit");
        }

        /// <summary>
        /// Destroys every object, as a new start of the game process would begin without them.
        /// </summary>
        public static void Reset()
        {
            foreach (GameObject item in GameObject.all.ToArray())
                if (item) item.Destroy();
        }

        internal static void Send(Component component, string message)
        {
            MethodInfo method = component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            // An exception from the message reaches the caller with its stack kept, whereas Unity
            // logs it and goes on.
            try { method?.Invoke(component, null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }

    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static double skipped;

        public static float realtimeSinceStartup => (float)(clock.Elapsed.TotalSeconds + skipped);

        /// <summary>
        /// Stand-in only: moves the clock on, so that timeouts are reached without waiting.
        /// </summary>
        public static void Advance(float seconds)
        {
            skipped += seconds;
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            // Writes to standard output, so tests can read it through Console.SetOut, instead of
            // Unity's log.
            Console.WriteLine(message);
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public enum TextAnchor { MiddleCenter = 4 }

    public class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            listeners.Add(call);
        }

        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToArray()) call();
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class VerticalLayoutGroup : MonoBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
        public bool childControlWidth { get; set; }
        public bool childControlHeight { get; set; }
        public bool childForceExpandWidth { get; set; }
        public bool childForceExpandHeight { get; set; }
    }

    public class LayoutElement : MonoBehaviour
    {
        public float minWidth { get; set; }
        public float minHeight { get; set; }
        public float preferredWidth { get; set; }
        public float preferredHeight { get; set; }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }
        public GameObject currentSelectedGameObject { get; private set; }

        private void Awake()
        {
            current = this;
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            currentSelectedGameObject = selected;
        }
    }
}
