/*
 * Generic base for parameter components that stores a typed ParameterInstance and raises events
 * when it is bound or unbound.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario
{
    public abstract class ParameterComponent<T> : ParameterComponentBase where T : ParameterInstance
    {
        public event Action<T> LinkedToInstance;
        public event Action<T> BeforeUnlinkFromInstance;
    
        [SerializeField] private T _instance;
    
        public override ParameterInstance GetBaseInstance() { return _instance; }
        public T Instance => _instance;
        
        public override void SetInstance(ParameterInstance instance)
        {
            // The cast throws when instance is not a T.
            _instance = (T)instance;
            LinkedToInstance?.Invoke(_instance);
        }

        public override void ResetInstance()
        {
            // Raised before clearing, so handlers can still read the instance.
            BeforeUnlinkFromInstance?.Invoke(_instance);
            _instance = null;
        }
    }
}
