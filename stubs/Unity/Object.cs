// Stand-in for the engine's object model: Object lifetime, GameObject, Component, Behaviour and
// MonoBehaviour, with the messages (Awake, OnEnable, Start, OnDisable, OnDestroy) sent by name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }

    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int _nextId = 1;
        private int _id = _nextId++;
        private string _name = "";
        internal bool Destroyed;

        public virtual string name { get { return _name; } set { _name = value; } }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() { return _id; }

        public static implicit operator bool(Object value) { return value is not null && !value.Destroyed; }

        public static bool operator ==(Object a, Object b)
        {
            bool aliveA = a, aliveB = b;
            // A destroyed object compares equal to null, as the engine's objects do.
            if (!aliveA || !aliveB) return aliveA == aliveB;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return other is Object unity ? this == unity : other == null && !this; }
        public override int GetHashCode() { return _id; }
        public override string ToString() { return name + " (" + GetType().Name + ")"; }

        public static void Destroy(Object target) { Engine.DestroyLater(target); }
        public static void DestroyImmediate(Object target) { Engine.DestroyNow(target); }
        /// <summary>
        /// Empty body: Unity keeps the object alive across scene loads, while here nothing marks or
        /// protects it.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object { return (T)Engine.Clone(original, null, null); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return (T)Engine.Clone(original, position, rotation); }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
        {
            // The sort mode is ignored, so results come in whatever order Engine.AllComponents
            // yields, even for InstanceID, which Unity sorts by instance ID.
            return Engine.AllComponents().OfType<T>().Where(c => c is not Component component || component.gameObject.activeInHierarchy).ToArray();
        }

        // The memberwise copy behind Instantiate; Engine.Clone remaps references afterwards.
        internal Object CloneShallow() { var copy = (Object)MemberwiseClone(); copy._id = _nextId++; return copy; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;
        // Prefabs are assets: outside the scene until Instantiate copies them.
        internal bool Asset;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Contains(typeof(RectTransform));
            var transform = rect ? new RectTransform() : new Transform();
            transform.Attach(this);
            Components.Add(transform);
            Engine.Register(this);
            foreach (Type type in components)
                if (type != typeof(Transform) && type != typeof(RectTransform)) AddComponent(type);
        }

        public Transform transform { get { return (Transform)Components[0]; } }
        public GameObject gameObject { get { return this; } }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get { return _activeSelf; } }
        public bool activeInHierarchy { get { return !Destroyed && !Asset && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            var before = Engine.ActiveBehaviours(this);
            _activeSelf = value;
            Engine.SendActivation(before, Engine.ActiveBehaviours(this));
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            Components.Add(component);
            Engine.Awaken(component);
            return component;
        }

        public T GetComponent<T>() { return Components.OfType<T>().FirstOrDefault(); }
        public Component GetComponent(Type type) { return Components.FirstOrDefault(type.IsInstanceOfType); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var list = new List<T>(); GetComponentsInChildren(includeInactive, list); return list.ToArray(); }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(this, includeInactive, result);
        }

        private static void Collect<T>(GameObject node, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !node.activeInHierarchy) return;
            result.AddRange(node.Components.OfType<T>().Where(c => !(c is Object o) || o));
            foreach (Transform child in node.transform.Children) Collect(child.gameObject, includeInactive, result);
        }

        /// <summary>
        /// includeInactive is ignored, so inactive objects up the parent chain are searched too;
        /// Unity, given false, skips components on inactive game objects.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform node = transform; node != null; node = node.parent)
            {
                T found = node.gameObject.GetComponent<T>();
                if (found != null && (!(found is Object o) || o)) return found;
            }
            return default(T);
        }
    }

    public class Component : Object
    {
        private GameObject _gameObject;

        internal virtual void Attach(GameObject owner) { _gameObject = owner; }
        public GameObject gameObject { get { return _gameObject; } }
        public Transform transform { get { return _gameObject.transform; } }
        public override string name { get { return _gameObject != null ? _gameObject.name : base.name; } set { if (_gameObject != null) _gameObject.name = value; else base.name = value; } }
        public string tag { get { return _gameObject.tag; } set { _gameObject.tag = value; } }

        public T GetComponent<T>() { return _gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return _gameObject.GetComponent(type); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return _gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return _gameObject.GetComponentsInChildren<T>(includeInactive); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { _gameObject.GetComponentsInChildren(includeInactive, result); }
        public T GetComponentInParent<T>(bool includeInactive = false) { return _gameObject.GetComponentInParent<T>(includeInactive); }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled == value) return;
                bool wasActive = isActiveAndEnabled;
                _enabled = value;
                if (wasActive != isActiveAndEnabled) Engine.Send(this, isActiveAndEnabled ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled { get { return _enabled && this && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }
}
