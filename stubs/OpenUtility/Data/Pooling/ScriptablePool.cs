// Stand-in for OpenUtility.Data.Pooling: a pool asset that hands out instances of its prefab (each with a PoolGameObject) and takes them back when released.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace OpenUtility.Data.Pooling
{
    public class ScriptablePool : ScriptableObject
    {
        [SerializeField] private GameObject _prefab;
        private readonly List<PoolGameObject> _available = new List<PoolGameObject>();
        private readonly PoolReferences _references = new PoolReferences();
        private Transform _parent;

        /// <summary>Stand-in only: the prefab the pool instantiates, as the pool asset holds it.</summary>
        public GameObject Prefab
        {
            get => _prefab;
            set => _prefab = value;
        }

        /// <summary>The instances handed out and not yet released.</summary>
        public PoolReferences References => _references;

        /// <summary>The parent of the instances made and released from now on.</summary>
        public void SetParent(Transform parent) => _parent = parent;

        /// <summary>An active instance of the prefab under the pool's parent (a released one when there is one); its PoolGameObject is returned.</summary>
        public Component Get()
        {
            _available.RemoveAll(p => !p);
            PoolGameObject pooled = _available.LastOrDefault();
            if (pooled != null)
            {
                _available.Remove(pooled);
                if (_parent)
                {
                    pooled.transform.SetParent(_parent, false);
                }
            }
            else
            {
                GameObject instance = _prefab ? Instantiate(_prefab, _parent) : new GameObject(name);
                if (!_prefab && _parent)
                {
                    instance.transform.SetParent(_parent, false);
                }

                pooled = instance.GetComponent<PoolGameObject>() ?? instance.AddComponent<PoolGameObject>();
            }

            pooled.Pool = this;
            pooled.gameObject.SetActive(true);
            _references.Add(pooled);
            return pooled;
        }

        internal void Return(PoolGameObject pooled)
        {
            if (!_references.Remove(pooled))
            {
                return;
            }

            pooled.gameObject.SetActive(false);
            if (_parent)
            {
                pooled.transform.SetParent(_parent, false);
            }

            _available.Add(pooled);
        }

        public class PoolReferences
        {
            private readonly List<PoolGameObject> _items = new List<PoolGameObject>();

            public IList<PoolGameObject> GetValue()
            {
                _items.RemoveAll(p => !p);
                return _items.ToList();
            }

            internal void Add(PoolGameObject pooled) => _items.Add(pooled);

            internal bool Remove(PoolGameObject pooled) => _items.Remove(pooled);
        }
    }

    public class PoolGameObject : MonoBehaviour
    {
        internal ScriptablePool Pool { get; set; }

        /// <summary>Deactivates the object and gives it back to its pool; an object outside a pool is destroyed.</summary>
        public void Release()
        {
            if (Pool != null)
            {
                Pool.Return(this);
            }
            else
            {
                Destroy(gameObject);
            }
        }
    }

    public static class PoolGameObjectExtensions
    {
        /// <summary>Releases the object to its pool when it came from one, else destroys it.</summary>
        public static void Release(this GameObject gameObject)
        {
            if (gameObject.TryGetComponent(out PoolGameObject pooled))
            {
                pooled.Release();
            }
            else
            {
                Object.Destroy(gameObject);
            }
        }
    }
}
