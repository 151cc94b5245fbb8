/*
 * Writes a string parameter's current value to a TMP label, once on initialization and again on
 * every value change, linking included.
 */
using UnityEngine;
using TMPro;

using Echo.Shared;

namespace Echo.Scenario.OutputProviders
{

    public class TextMeshOutputProvider : ParameterOutputProvider<StringInstance>
    {
        [Header("Graphics")]
        [SerializeField]
        TMP_Text _textMesh;



        /// <summary>
        /// The base call hooks scenario evaluation before the first text is written.
        /// </summary>
        protected override void OnInitialize(StringInstance instance)
        {
            base.OnInitialize(instance);

            string text = instance.currentValue;

            UpdateTextMesh(text);
        }

        protected override void OnInstanceValueChanged(StringInstance instance, ChangeType type)
        {
            string text                 = instance.currentValue;
            UpdateTextMesh(text);
        }

        private void UpdateTextMesh(string text)
        {
            _textMesh.text = text;
        }

    }

} 
