/*
 * Drives an Image's fill amount from a float parameter, with throttling. A state change only
 * computes the next fill amount. Update writes that amount to the image at most once per update
 * interval, and only while the instance reports it is ready. The fill starts at 0 in Start. The
 * value is scaled into 0..1 either by the chosen scaling method or by segments.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Echo.Scenario
{
    public class ParameterFillImage : ParameterComponent<FloatInstance>
    {
        [Header("Graphic Values")]
        [SerializeField]
        private Image _image;
        [SerializeField]
        private ScalingMethod _scalingMethod;
        [SerializeField]
        [Min(0.1f)]
        [Tooltip("The number of times per second the fill amount will be updated.")]
        private float _updateFrequency = 1f;
        [SerializeField]
        private InstanceGraphicValueSegment[] _segmentedValues;

        /// <summary>
        /// Latest computed fill amount, held until the next timed write.
        /// </summary>
        private float _nextFillAmountUpdate;
        private float _timeSinceLastUpdate;
        private float _updateTime;

        private void Awake()
        {
            SetUpdateTime();
        }

        private void Start()
        {
            UpdateFillAmount(0f);
        }

        private void OnValidate()
        {
            if (!Application.isPlaying || Instance.Controller == ParameterController.NONE)
            {
                return;
            }
            ParameterStateChange change = ParameterStateChange.Editor(Instance.ControllerActorNumber);
            // The interval is recomputed because the frequency may have changed in the inspector,
            // and the fill is written at once instead of waiting for the timer.
            SetUpdateTime();
            OnChangeStateRequest(change);
            UpdateFillAmount(_nextFillAmountUpdate);
        }

        private void Update()
        {
            if (!Instance.IsUpdateReady)
            {
                return;
            }
            // Example: frequency 4 gives 0.25 s, so the fill is written on the first frame where
            // the accumulated time reaches 0.25. The timer then resets to zero and drops any
            // overshoot.
            _timeSinceLastUpdate += Time.deltaTime;
            if (_timeSinceLastUpdate < _updateTime)
            {
                return;
            }
            _timeSinceLastUpdate = 0f;
            UpdateFillAmount(_nextFillAmountUpdate);
        }

        public override void OnChangeStateRequest(ParameterStateChange change)
        {
            SetNextFillAmountUpdate();
        }

        private void SetNextFillAmountUpdate()
        {
            float fillAmount = GetFillAmount();
            _nextFillAmountUpdate = fillAmount;
        }

        private void UpdateFillAmount(float newValue)
        {
            _image.fillAmount = newValue;
        }

        private void SetUpdateTime()
        {
            _updateTime = 1f / _updateFrequency;
        }

        private float GetFillAmount()
        {
            if (_scalingMethod == ScalingMethod.SEGMENTED)
            {
                return ParameterUtility.ScaleFloatSegmented(Instance.currentValue, _segmentedValues);
            }
            // Scaling methods other than segmented map into the full 0..1 fill range.
            float newValue = ParameterUtility.ScaleFloat(Instance, _scalingMethod, 0f, 1f);
            return newValue;
        }
    }
}
