/*
 * Writes a float parameter into a named float property on the materials of a list of renderers, on
 * every change request and, in play mode, on inspector edits.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario
{
    public class ParameterSetFloatMaterialProperty : ParameterComponent<FloatInstance>
    {
        [Header("Graphic Values")]
        [SerializeField] private string _materialProperty;
    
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
            float newValue = Instance.currentValue;
            UpdateMaterialProperty(newValue);
        }

        private void UpdateMaterialProperty(float newValue)
        {
            foreach (var renderer in _renderers)
            {
                // Renderer.material gives each renderer its own material instance, so the value
                // does not reach the shared material asset or other renderers that use it.
                renderer.material.SetFloat(_materialProperty, newValue);
            }
        }
    }
}
