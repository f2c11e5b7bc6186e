// Stand-in for the Unity engine (UnityEngine): a plain replacement, not the engine's code, that lets the
// plugin run outside the game. It keeps the object model (GameObjects, Transforms, components), instancing,
// destruction and the engine's messages (Awake, Start, Update), with only the members the plugin and the
// host's part in example/ call. Nothing is rendered.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    #region Objects
#pragma warning disable CS0660, CS0661 // Equals and GetHashCode stay by reference, as the engine's do.
    public class Object
    {
        private bool destroyed;

        public virtual string name { get; set; }

        // A destroyed object counts as null, as in the engine.
        private static bool Alive(Object obj) => !ReferenceEquals(obj, null) && !obj.destroyed;

        public static bool operator ==(Object x, Object y) => Alive(x) ? ReferenceEquals(x, y) : !Alive(y);
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object obj) => Alive(obj);

        /// <summary>
        /// Copies the whole hierarchy with its components, names the copy "name(Clone)" and puts it
        /// under parent.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace)
        {
            GameObject copy = Copy(original);
            copy.name = original.name + "(Clone)";
            copy.transform.SetParent(parent, instantiateInWorldSpace);
            return copy;
        }

        private static GameObject Copy(GameObject original)
        {
            GameObject copy = new GameObject(original.name);
            copy.transform.localScale = original.transform.localScale;
            foreach (Component component in original.GetComponents<Component>().Where(c => !(c is Transform)))
                copy.Attach(component.Copy());
            for (int i = 0; i < original.transform.childCount; i++)
                Copy(original.transform.GetChild(i).gameObject).transform.SetParent(copy.transform, false);
            return copy;
        }

        /// <summary>
        /// The object counts as destroyed from now on. A GameObject takes its components and
        /// children with it and leaves its parent; a component leaves its GameObject.
        /// </summary>
        public static void Destroy(Object obj)
        {
            obj.destroyed = true;
            if (obj is GameObject gameObject)
            {
                gameObject.transform.SetParent(null, false);
                foreach (Component part in gameObject.GetComponentsInChildren<Component>(true))
                    part.destroyed = part.gameObject.destroyed = true;
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
            }
        }

        // Runs one of the engine's messages, a method found by name whatever its access. The engine
        // logs what a message throws and goes on.
        internal static void SendMessage(object target, string message)
        {
            try
            {
                target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);
            }
            catch (TargetInvocationException ex)
            {
                Debug.Log(ex.InnerException);
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public Transform transform => (Transform)components[0];

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        /// <summary>
        /// Depth-first: this object's own components in order, then each child's in order.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>(components.OfType<T>());
            for (int i = 0; i < transform.childCount; i++)
                found.AddRange(transform.GetChild(i).gameObject.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }
        public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());

        internal Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
                behaviour.Wake();
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        internal Component Copy() => (Component)MemberwiseClone();
    }

    public class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public int childCount => children.Count;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => parent is null ? 0 : parent.children.IndexOf(this);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            T instance = new T();
            SendMessage(instance, "Awake");
            return instance;
        }
    }
    #endregion Objects

    #region Frames
    public class MonoBehaviour : Component
    {
        private static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        private bool started;

        internal void Wake()
        {
            live.Add(this);
            SendMessage(this, "Awake");
        }

        internal static void RunFrame()
        {
            live.RemoveAll(behaviour => !behaviour);
            foreach (MonoBehaviour behaviour in live.Where(b => !b.started).ToList())
            {
                behaviour.started = true;
                SendMessage(behaviour, "Start");
            }
            foreach (MonoBehaviour behaviour in live.ToList())
            {
                if (behaviour)
                    SendMessage(behaviour, "Update");
            }
        }
    }

    /// <summary>
    /// Not part of the engine's API: the host's part runs the engine's frames through it, each with
    /// the keys that are held and went down in it.
    /// </summary>
    public static class EngineLoop
    {
        public static void RunFrame(params KeyCode[] keys)
        {
            Input.pressed = keys;
            MonoBehaviour.RunFrame();
            Input.pressed = new KeyCode[0];
        }
    }
    #endregion Frames
}
