// Stand-in for OpenUtility.Data.ScriptableGameObject: an asset that stands for a scene GameObject (the one assigned to it, else the scene object of the asset's name) and reaches its components.
using System.Linq;
using UnityEngine;

namespace OpenUtility.Data
{
    public class ScriptableGameObject : ScriptableObject
    {
        private GameObject _value;

        /// <summary>Stand-in only: the scene GameObject this asset stands for; when none is assigned, the first object in the loaded scenes named like the asset (active ones first).</summary>
        public GameObject Value
        {
            get
            {
                if (_value)
                {
                    return _value;
                }

                return GameObject.AllGameObjects()
                    .Where(go => go && go.name == name && go.scene.IsValid())
                    .OrderBy(go => go.activeInHierarchy ? 0 : 1)
                    .FirstOrDefault();
            }
            set => _value = value;
        }

        public T GetComponent<T>()
        {
            GameObject gameObject = Value;
            return gameObject ? gameObject.GetComponent<T>() : default;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && !(component is Object unityObject && !unityObject);
        }
    }
}
