// Stand-in for UnityEngine.GameObject: its components, active state, tag and layer, held in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        private static readonly List<GameObject> _all = new List<GameObject>();

        internal readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;
        internal Scene _scene;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, Array.Empty<Type>())
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type transformType = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            var t = (Transform)Activator.CreateInstance(transformType, true);
            t._gameObject = this;
            transform = t;
            _components.Add(t);
            lock (_all)
            {
                _all.Add(this);
            }

            SceneManager.AddRoot(this, SceneManager.GetActiveScene());
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type))
                {
                    AddComponent(type);
                }
            }
        }

        public Transform transform { get; private set; }

        public GameObject gameObject => this;

        public string tag { get; set; } = "Untagged";

        public int layer { get; set; }

        public bool isStatic { get; set; }

        public Scene scene => transform.root.gameObject._scene;

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy => _activeSelf && !_destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value)
            {
                return;
            }

            bool wasActive = activeInHierarchy;
            _activeSelf = value;
            if (wasActive != activeInHierarchy)
            {
                EngineLoop.PropagateActivation(this, !wasActive);
            }
        }

        public bool CompareTag(string tag) => this.tag == tag;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(transform))
                {
                    return transform;
                }

                var replacement = (Transform)Activator.CreateInstance(componentType, true);
                replacement._gameObject = this;
                replacement.TakeHierarchyFrom(transform);
                _components[_components.IndexOf(transform)] = replacement;
                transform = replacement;
                return replacement;
            }

            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type required in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                {
                    if (required != null && GetComponent(required) == null)
                    {
                        AddComponent(required);
                    }
                }
            }

            var component = (Component)Activator.CreateInstance(componentType, true);
            component._gameObject = this;
            FieldSerializer.InitializeSerializedFields(component);
            _components.Add(component);
            EngineLoop.OnComponentAdded(component);
            return component;
        }

        internal void AddClonedComponent(Component component)
        {
            component._gameObject = this;
            _components.Add(component);
        }

        internal void RemoveComponent(Component component) => _components.Remove(component);

        internal List<Component> ComponentsSnapshot() => new List<Component>(_components);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component component in _components)
            {
                if (!component._destroyed && type.IsInstanceOfType(component))
                {
                    return component;
                }
            }

            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && (!(component is Object o) || o);
        }

        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return component;
        }

        public T[] GetComponents<T>() => GetComponents(typeof(T)).Cast<T>().ToArray();

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponents<T>());
        }

        public Component[] GetComponents(Type type) => _components.Where(c => !c._destroyed && type.IsInstanceOfType(c)).ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);

        public Component GetComponentInChildren(Type type, bool includeInactive = false)
            => ComponentsInChildren(type, includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => ComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInChildren<T>(includeInactive));
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
            => ComponentsInChildren(type, includeInactive).ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)ComponentsInParent(typeof(T), includeInactive).FirstOrDefault();

        public T[] GetComponentsInParent<T>(bool includeInactive = false) => ComponentsInParent(typeof(T), includeInactive).Cast<T>().ToArray();

        private IEnumerable<Component> ComponentsInChildren(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                yield break;
            }

            foreach (Component component in GetComponents(type))
            {
                yield return component;
            }

            foreach (Transform child in transform.ChildrenSnapshot())
            {
                foreach (Component component in child.gameObject.ComponentsInChildren(type, includeInactive))
                {
                    yield return component;
                }
            }
        }

        private IEnumerable<Component> ComponentsInParent(Type type, bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy)
                {
                    continue;
                }

                foreach (Component component in t.gameObject.GetComponents(type))
                {
                    yield return component;
                }
            }
        }

        public static GameObject[] FindGameObjectsWithTag(string tag)
            => AllGameObjects().Where(go => go.activeInHierarchy && go.tag == tag).ToArray();

        internal static List<GameObject> AllGameObjects()
        {
            lock (_all)
            {
                return _all.Where(go => !go._destroyed).ToList();
            }
        }

        internal static void Forget(GameObject go)
        {
            lock (_all)
            {
                _all.Remove(go);
            }
        }

        internal void SetActiveSelfWithoutNotify(bool value) => _activeSelf = value;
    }
}
