/*
 * Shows a float parameter as text, updated at a limited rate. OnChangeStateRequest only formats
 * the value into a pending string. Update copies that string into the text mesh once every
 * 1/_updateFrequency seconds, while a frequency of 0 or an editor change writes it at once.
 * Formatting tries the max replacement first, then the min replacement, then the custom format or
 * the fixed decimals. An optional change detector on the text mesh feeds edits made elsewhere back
 * into the instance as scenario values.
 */
using System.Globalization;
using Echo.Shared;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace Echo.Scenario
{
    public class ParameterCounterTextMesh : ParameterComponent<FloatInstance>
    {
        /// <summary>
        /// Example: 4 gives an interval of 0.25 s between writes.
        /// </summary>
        [SerializeField]
        [Tooltip("The number of times per second the text will be updated. " +
                 "If set to 0, the text will be updated immediately when the parameter changes.")]
        private float _updateFrequency = 1f;

        [Header("Graphic Values")]
        [SerializeField]
        private bool _useCustomStringFormat;

        [SerializeField]
        private string _customStringFormat;

        /// <summary>
        /// Put into an "F" format specifier, so 2 gives "F2" and 3.14159 shows as "3.14".
        /// </summary>
        [SerializeField]
        private float _decimals;

        /// <summary>
        /// Example: "3.14" becomes "314"; only "." is removed, which is the separator the invariant
        /// culture always produces.
        /// </summary>
        [SerializeField]
        private bool _removeDecimalDot;

        [SerializeField]
        private bool _replaceNumberAtMaxValue;

        [SerializeField]
        private string _maxNumberReplacement;

        [SerializeField]
        private bool _replaceNumberAtMinValue;

        [SerializeField]
        private string _minNumberReplacement;

        [SerializeField]
        private TMP_Text _textMesh;

        [Header("Optional")]
        [SerializeField]
        [Tooltip("Use this if you have other parameters affecting the text mesh. " +
                 "This will ensure the instance value stays up to date.")]
        private bool _useChangeDetector;

        /// <summary>
        /// Pending text, built on each change and copied to the text mesh by UpdateTextMesh.
        /// </summary>
        private string _nextTextUpdate;

        /// <summary>
        /// Time gathered since the last write, compared against _updateTime.
        /// </summary>
        private float _timeSinceLastUpdate = 0f;
        private float _updateTime;

        private void Awake()
        {
            // How many times to update per second
            SetUpdateTime();
            SetupOptionalChangeDetector();
        }

        private void Start()
        {
            // Start formats 0, not the current value, so the first text is 0 or a replacement
            // string if 0 equals the min or max.
            SetNextTextUpdate(0);

            // Update immediately
            UpdateTextMesh();
        }

        private void OnValidate()
        {
            if (!Application.isPlaying || Instance.Controller == ParameterController.NONE)
            {
                return;
            }

            var stateChange = ParameterStateChange.Editor(Instance.ControllerActorNumber);
            // The interval is recomputed because the frequency may have just been edited in the
            // inspector.
            SetUpdateTime();
            OnChangeStateRequest(stateChange);

            UpdateTextMesh();
        }

        private void Update()
        {
            // The timer does not advance while the instance is not ready.
            if (!Instance.IsUpdateReady)
            {
                // Not ready
                return;
            }

            if (_updateFrequency == 0)
            {
                // Nothing to do here
                return;
            }

            // Example: with an interval of 0.25 and frames of 0.1 s, the third frame reaches 0.3
            // and writes; resetting to 0 drops the 0.05 overshoot.
            _timeSinceLastUpdate += Time.deltaTime;

            if (_timeSinceLastUpdate < _updateTime)
            {
                // Not time yet
                return;
            }

            _timeSinceLastUpdate = 0f;
            UpdateTextMesh();
        }

        public override void OnChangeStateRequest(ParameterStateChange change)
        {
            var newValue = Instance.currentValue;
            SetNextTextUpdate(newValue);

            // Editor changes skip the rate limit so inspector edits show up at once.
            if (_updateFrequency == 0 || change.IsEditorChange)
            {
                UpdateTextMesh();
            }
        }

        public override void OnReInitialize()
        {
            base.OnReInitialize();
            // Setting the timer to a full interval makes the next ready Update write the pending
            // text at once.
            _timeSinceLastUpdate = _updateTime;
        }

        private void SetUpdateTime()
        {
            // A frequency of 0 gives positive infinity here, which is never used because Update
            // returns first on 0.
            _updateTime = 1f / _updateFrequency;
        }

        private void UpdateTextMesh()
        {
            _textMesh.text = _nextTextUpdate;
        }

        private void SetNextTextUpdate(float newValue)
        {
            // The max check comes first, so if min equals max the max replacement wins.
            if (_replaceNumberAtMaxValue &&
                ParameterUtility.CompareFloatValues(newValue, Instance.maxValue, ComparisonOperator.EQUALS))
            {
                _nextTextUpdate = _maxNumberReplacement;
                return;
            }

            if (_replaceNumberAtMinValue &&
                ParameterUtility.CompareFloatValues(newValue, Instance.minValue, ComparisonOperator.EQUALS))
            {
                _nextTextUpdate = _minNumberReplacement;
                return;
            }

            _nextTextUpdate = ConvertValueToText(newValue);
        }

        private string ConvertValueToText(float value)
        {
            if (_useCustomStringFormat)
            {
                // The custom format uses the invariant culture, e.g. "0.0" turns 2.36 into "2.4".
                return value.ToString(_customStringFormat, CultureInfo.InvariantCulture);
            }

            var formatString = $"F{_decimals}";
            var textValue = value.ToString(formatString, CultureInfo.InvariantCulture);

            if (_removeDecimalDot)
            {
                textValue = textValue.Replace(".", "");
            }

            return textValue;
        }

        private void SetupOptionalChangeDetector()
        {
            if (!_useChangeDetector)
            {
                // Nothing to do here
                return;
            }

            // Reuses a detector already on the text mesh, or adds one.
            if (!_textMesh.TryGetComponent<TextMeshChangeDetector>(out var detector))
            {
                detector = _textMesh.gameObject.AddComponent<TextMeshChangeDetector>();
            }

            detector.AddListener(OnTextMeshChangeDetected);
        }

        private void OnTextMeshChangeDetected(float previousValue, float newValue)
        {
            // Text changes are ignored while the instance is not ready or busy acting; only the
            // new value is used.
            if (!Instance.IsUpdateReady || Instance.IsBusyActing)
            {
                return;
            }

            var actorNumber = Instance.ControllerActorNumber;
            // Recorded as a scenario value rather than a user value.
            var floatValue = FloatValue.Current(newValue, ChangeType.SCENARIO_VALUE, actorNumber);
            Instance.SetValue(floatValue);
        }
    }
}
