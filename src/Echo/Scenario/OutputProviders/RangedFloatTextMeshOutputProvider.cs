/*
 * Shows the label of the first range containing a float parameter's value, or the out-of-range
 * text when no range matches. With Invert chosen, applying or removing an override mirrors every
 * range around zero.
 */
using System.Linq;
using UnityEngine;
using TMPro;

namespace Echo.Scenario.OutputProviders
{

    public class RangedFloatTextMeshOutputProvider : ParameterOutputProvider<FloatInstance>
    {
        /// <summary>
        /// Inclusive on both ends. Ranges may overlap, and the first in array order wins.
        /// </summary>
        [System.Serializable]
        struct RangeData
        {
            public float min;
            public float max;

            public string text;

            public bool Contains(float value)
            {
                return value >= min && value <= max; 
            }

            /// <summary>
            /// Example: min 10 and max 30 become -10 and -30, which are reordered to min -30 and
            /// max -10. Inverting twice restores the original, so the same mapping serves both
            /// override and reset.
            /// </summary>
            public static RangeData Invert(RangeData data)
            {
                float invertedMin = -data.min;
                float invertedMax = -data.max;

                return new RangeData()
                {
                    min     = invertedMin > invertedMax ? invertedMax : invertedMin,
                    max     = invertedMin > invertedMax ? invertedMin : invertedMax,
                    
                    text    = data.text
                };
            }
        }

        enum RangeOverride
        {
            DoNothing,
            Invert
        }



        [Header("Range Options")]
        [SerializeField]
        string _outOfRangeText;

        [SerializeField]
        RangeOverride _onOverride;

        [SerializeField]
        RangeData[] _ranges;



        [Header("Graphics")]
        [SerializeField]
        TMP_Text _textMesh; 



        /// <summary>
        /// base.Awake sets the runtime parameter, then the label shows the out-of-range text until
        /// a value arrives.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            UpdateTextMesh(_outOfRangeText); 
        }

        protected override void OnInstanceValueChanged(FloatInstance instance, ChangeType type)
        {
            if(!TryGetRangeText(instance, out string text))
            {
                text = _outOfRangeText;
            }

            UpdateTextMesh(text);
        }

        protected override void OnOverrideCallback(ParameterComponent<FloatInstance> newComponent)
        {
            base.OnOverrideCallback(newComponent);

            if (_onOverride == RangeOverride.Invert)
            {
                // The array is replaced, so the inversion persists until the reset callback
                // inverts it back.
                _ranges = _ranges.Select(RangeData.Invert).ToArray();
            }
        }

        protected override void OnResetFromOverrideCallback()
        {
            base.OnResetFromOverrideCallback();

            if (_onOverride == RangeOverride.Invert)
            {
                _ranges = _ranges.Select(RangeData.Invert).ToArray();
            }
        }

        private void UpdateTextMesh(string text)
        {
            _textMesh.text = text;
        }

        /// <summary>
        /// A null text goes with false, and the caller then substitutes the out-of-range text.
        /// </summary>
        private bool TryGetRangeText(FloatInstance instance, out string text)
        {
            foreach(RangeData data in _ranges)
            {
                if(data.Contains(instance.currentValue))
                {
                    text = data.text;
                    return true;
                }
            }

            text = null;
            return false;
        }
    }
}
