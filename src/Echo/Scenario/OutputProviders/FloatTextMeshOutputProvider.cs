/*
 * Shows a float parameter as text on a TMP label, writing it on initialization and on every value
 * change. A value equal to the max or the min can be swapped for a configured string. Otherwise
 * the value is formatted by ParameterUtility.GetFloatText with the serialized options.
 */
using UnityEngine;
using TMPro;

namespace Echo.Scenario.OutputProviders
{

    public class FloatTextMeshOutputProvider : ParameterOutputProvider<FloatInstance>
    {

        
        [Header("Formatting Options")]
        [SerializeField]
        FloatTextOptions _options;


        [Header("Replacement Options")]
        [SerializeField]
        bool _replaceNumberAtMaxValue;

        [SerializeField]
        string _maxNumberReplacement;

        [SerializeField]
        bool _replaceNumberAtMinValue; 

        [SerializeField]
        string _minNumberReplacement;



        [Header("Graphics")]
        [SerializeField]
        TMP_Text _textMesh;



        /// <summary>
        /// The base call hooks scenario evaluation, and then the label gets its first text.
        /// </summary>
        protected override void OnInitialize(FloatInstance instance)
        {
            base.OnInitialize(instance);

            string text = GetTextValue(instance);

            UpdateTextMesh(text);
        }

        protected override void OnInstanceValueChanged(FloatInstance instance, ChangeType type)
        { 
            string text = GetTextValue(instance);

            UpdateTextMesh(text); 
        }

        private void UpdateTextMesh(string text)
        {
            _textMesh.text = text; 
        }

        /// <summary>
        /// Reads the current value and the bounds from the instance and passes them to the virtual
        /// overload.
        /// </summary>
        private string GetTextValue(FloatInstance instance)
        {
            float value         = instance.currentValue;

            float maxValue      = instance.maxValue;
            float minValue      = instance.minValue;

            return GetTextValue(value, maxValue, minValue);
        }

        /// <summary>
        /// Virtual so subclasses can transform the value before formatting. Max is tested before
        /// min, so if both bounds are equal and both replacements are on, the max string wins.
        /// </summary>
        protected virtual string GetTextValue(float value, float maxValue, float minValue)
        {
            if (_replaceNumberAtMaxValue && ParameterUtility.CompareFloatValues(value, maxValue, ComparisonOperator.EQUALS))
            {
                return _maxNumberReplacement;
            }

            if (_replaceNumberAtMinValue && ParameterUtility.CompareFloatValues(value, minValue, ComparisonOperator.EQUALS))
            {
                return _minNumberReplacement;
            }

            // Reached when no replacement applies or both flags are off.
            return ParameterUtility.GetFloatText(value, _options);
        }

    }

} 
