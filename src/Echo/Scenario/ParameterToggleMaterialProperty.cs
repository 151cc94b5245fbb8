/*
 * Turns a shader keyword on or off on each listed renderer's material to follow a boolean
 * parameter. It publishes the shared default boolean values as the parameter's options.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario
{
    // The material must have the property keyword enabled/disabled by default. (Such as "_EMISSION")
    public class ParameterToggleMaterialProperty : ParameterComponent<BooleanInstance>
    {
        [Header("Graphic Values")]
        [SerializeField] private string _materialProperty = "_EMISSION";
    
        [SerializeField] private Renderer[] _renderers;

        private void OnValidate()
        {
            if (!Application.isPlaying || Instance.Controller == ParameterController.NONE)
                return;

            var change = ParameterStateChange.Editor(Instance.ControllerActorNumber);
            OnChangeStateRequest(change);
        }

        public override void OnChangeStateRequest(ParameterStateChange change)
        {
            bool newValue = Instance.currentValue;
            UpdateMaterialProperty(newValue);
        }

        public override void AddFieldsToJson(JObject json)
        {
            base.AddFieldsToJson(json);

            foreach (var booleanValue in ParameterEnumValues.DEFAULT_BOOLEAN_VALUES)
            {
                AddEnumValueToJson(json, booleanValue);
            }
        }

        private void UpdateMaterialProperty(bool newValue)
        {
            // True enables the keyword on every renderer and false disables it. Renderer.material
            // works on per-renderer material instances, so the shared asset keeps its own keyword
            // state.
            if (newValue)
            {
                foreach (var renderer in _renderers)
                {
                    renderer.material.EnableKeyword(_materialProperty);
                }

                return;
            }
            
            foreach (var renderer in _renderers)
            {
                renderer.material.DisableKeyword(_materialProperty);
            }
        }
    }
}
