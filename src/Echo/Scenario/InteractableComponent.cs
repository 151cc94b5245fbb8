/*
 * Scene component that ties a GameObject to an InteractableInstance and its parameter components.
 * SetInstance swaps the instance and notifies subscribers, and RequiresExtension reads the
 * inspector settings to decide whether network synchronization is needed. GetParameter finds a
 * component by its instance title, and ToJson writes the instance and its parameters as one
 * compact JSON string.
 */
using UnityEngine;

namespace Echo.Scenario
{
    public class InteractableComponent : MonoBehaviour
    {
        public const string TAG_NAME = "Interactable";
        
        public delegate void InstanceChangedHandler(InteractableInstance oldInstance, InteractableInstance newInstance);

        public event InstanceChangedHandler InstanceChanged;

        [Header("Base Settings")]
        [SerializeField] private InteractableInstance _instance;
        
        [Header("Synchronization Settings")]
        [SerializeField] private bool _useNetworkExtension;
        [SerializeField] private ParameterComponentBase[] _parameterComponents;

        public bool UsesNetworkExtension => _useNetworkExtension;
        public InteractableInstance Instance => _instance;
        public ParameterComponentBase[] ParameterComponents => _parameterComponents;
        
        /// <summary>
        /// Raises InstanceChanged with the previous and new instance on every call, even when both
        /// are the same object, so subscribers can unhook from the old one.
        /// </summary>
        public void SetInstance(InteractableInstance instance)
        {
            var oldInstance = _instance;
            _instance = instance;
            
            InstanceChanged?.Invoke(oldInstance, instance);
        }
        
        /// <summary>
        /// True when the network extension flag is set or at least one parameter component uses
        /// NETWORK synchronization; with the flag off, an empty array gives false.
        /// </summary>
        public bool RequiresExtension()
        {
            if (UsesNetworkExtension)
                return true;

            if (_parameterComponents.Length == 0)
                return false;
            
            foreach (var component in _parameterComponents)
                if (component.Synchronization == ParameterComponentSynchronization.NETWORK)
                    return true;

            return false;
        }

        /// <summary>
        /// Linear search that compares each component's bound instance title with the given title;
        /// returns the first match, or null when none matches.
        /// </summary>
        public ParameterComponentBase GetParameter(string parameterTitle)
        {
            foreach (var parameter in _parameterComponents)
            {
                if (parameter.GetBaseInstance().Title == parameterTitle)
                    return parameter;
            }

            return null;
        }

        public string ToJson()
        {
            Newtonsoft.Json.Linq.JObject interactableJson = new Newtonsoft.Json.Linq.JObject
            {
                ["referenceId"] = _instance.ReferenceId,
                ["title"] = _instance.Title,
                ["imageFileName"] = _instance.ImageFileName,
                ["meta"] = new Newtonsoft.Json.Linq.JObject
                {
                    ["description"] = _instance.Description,
                    ["aiInteraction"] = (int)_instance.AIInteraction
                }
            };

            Newtonsoft.Json.Linq.JArray parametersArray = new Newtonsoft.Json.Linq.JArray();
            
            // Each parameter becomes an object with its title and a fields object; the instance
            // writes its fields first, then the component adds its own into the same object.
            foreach (var component in _parameterComponents)
            {
                var baseInstance = component.GetBaseInstance();
                var parameterJson = new Newtonsoft.Json.Linq.JObject();
                parameterJson["title"] = baseInstance.Title;

                var fieldsJson = new Newtonsoft.Json.Linq.JObject();
                baseInstance.AddFieldsToJson(fieldsJson);
                component.AddFieldsToJson(fieldsJson);

                parameterJson["fields"] = fieldsJson;
                parametersArray.Add(parameterJson);
            }

            interactableJson["parameters"] = parametersArray;
            return interactableJson.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
