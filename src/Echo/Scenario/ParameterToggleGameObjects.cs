/*
 * Turns a boolean parameter into GameObject activation. On each change request the value goes
 * through one of two modes. ToggleActiveState sets every on-list object to the value.
 * ToggleGameObjects also sets every off-list object to the opposite. The parameter's values are
 * published from the shared default boolean list.
 */
using Echo.Shared;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario
{
    public class ParameterToggleGameObjects : ParameterComponent<BooleanInstance>
    {
        private enum ToggleMode
        {
            /// <summary>
            /// ToggleActiveState ignores _offGameObjects; only ToggleGameObjects uses both arrays.
            /// </summary>
            [InspectorName("Toggle Active State")]
            ToggleActiveState,
            [InspectorName("Toggle Game Objects")]
            ToggleGameObjects
        }
        
        [Header("Graphic Values")]
        [SerializeField] private ToggleMode _toggleMode;

        [SerializeField] private GameObject[] _onGameObjects;

        [SerializeField] private GameObject[] _offGameObjects;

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
            UpdateGameObjects(newValue);
        }

        public override void AddFieldsToJson(JObject json)
        {
            base.AddFieldsToJson(json);

            foreach (var booleanValue in ParameterEnumValues.DEFAULT_BOOLEAN_VALUES)
            {
                AddEnumValueToJson(json, booleanValue);
            }
        }

        private void UpdateGameObjects(bool newValue)
        {
            switch (_toggleMode)
            {
                case ToggleMode.ToggleActiveState:
                    ToggleActiveState(newValue);
                    break;
                
                case ToggleMode.ToggleGameObjects:
                    ToggleGameObjects(newValue);
                    break;
            }
        }

        private void ToggleActiveState(bool value)
        {
            foreach (var gameObject in _onGameObjects)
            {
                // Empty slots are skipped so one missing reference does not stop the remaining
                // objects from updating.
                if (gameObject == null)
                    continue;
                
                gameObject.SetActive(value);
            }
        }

        /// <summary>
        /// With true, on-list objects become active and off-list objects inactive; false swaps
        /// them. An object in both lists ends up with the off-list setting, because that loop runs
        /// last.
        /// </summary>
        private void ToggleGameObjects(bool value)
        {
            foreach (var gameObject in _onGameObjects)
            {
                if (gameObject == null)
                    continue;
                
                gameObject.SetActive(value);
            }
            
            foreach (var gameObject in _offGameObjects)
            {
                if (gameObject == null)
                    continue;
                
                gameObject.SetActive(!value);
            }
        }
    }
}
