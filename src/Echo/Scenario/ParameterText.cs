/*
 * Shows a string parameter's current value as the text of a TextMeshPro component on every change
 * request.
 */
using Echo.Shared;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;

namespace Echo.Scenario
{
    public class ParameterText : ParameterComponent<StringInstance>
    {
        [Header("Graphic Values")]
        [SerializeField] private TMP_Text _textMesh;

        private void Awake()
        {
            // A missing text mesh is reported once here; UpdateText then skips every update
            // instead of throwing.
            if (_textMesh == null)
                Debug.LogWarning($"Text mesh on component: {name} is null. Cannot update text.");
        }

        private void OnValidate()
        {
            if (!Application.isPlaying || Instance.Controller == ParameterController.NONE)
                return;

            var change = ParameterStateChange.Editor(Instance.ControllerActorNumber);
            OnChangeStateRequest(change);
        }

        public override void OnChangeStateRequest(ParameterStateChange change)
        {
            UpdateText();
        }

        private void UpdateText()
        {
            if (_textMesh == null)
                return;
            
            _textMesh.text = Instance.currentValue;
        }
    }
}
