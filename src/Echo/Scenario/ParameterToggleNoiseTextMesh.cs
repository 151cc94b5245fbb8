/*
 * While a boolean parameter is on, rewrites a text mesh at a fixed rate with a number jittered
 * around a base value, and restores the base value when it turns off. The base value is parsed
 * back from the text itself, so a value written by another script becomes the new centre. Update
 * waits until the instance is ready, the toggle is known and on, and the interval set in Awake has
 * passed. OnChangeStateRequest switches on or off and only then records the new toggle state,
 * which OnToggleOff depends on.
 */
using System;
using System.Globalization;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using Random = UnityEngine.Random;

using NoiseType = Echo.Shared.NoiseType;

namespace Echo.Scenario
{
  /// <summary>
  /// Generates noise while active.
  /// </summary>
  public class ParameterToggleNoiseTextMesh : ParameterComponent<BooleanInstance>
  {
    [Header("Graphic Values")]
    [SerializeField] private TMP_Text _textMesh;
    [Space]
    [SerializeField] private bool _useCustomStringFormat;
    [SerializeField] private string _customStringFormat;
    [SerializeField] private float _decimals;
    [SerializeField] private bool _removeDecimalDot;
    /// <summary>
    /// The interval is 1 / frequency, so 4 gives 0.25 s, and the 0.1 minimum caps it at 10 s. It is
    /// computed only in Awake, so later changes to this field have no effect.
    /// </summary>
    [SerializeField][Min(0.1f)][Tooltip("The number of times per second the text will be updated.")] private float _updateFrequency = 1;

    [Header("Synchronization")]
    [SerializeField][Tooltip("Set to 'Synchronized' if you have another parameter listening for text mesh changes. This will ensure all clients see the same noise value.")] private NoiseSynchronization _noiseSynchronization;

    [Header("Noise")]
    [SerializeField] private NoiseType _noiseType = NoiseType.PERLIN;
    [SerializeField][Tooltip("If set to true, the noise will be different from other parameters that use noise.")] private bool _useNoiseOffset = true;
    [SerializeField] private float _noiseAmplitude = .3f;
    [SerializeField] private float _noiseSpeed = 1.5f;

    // Local variables
    private float _noiseOffset;
    private float _updateTime;
    private float _timeSinceLastUpdate;
    private float _baseValue;
    /// <summary>
    /// This stays null until the first state change, and until then Update does nothing.
    /// </summary>
    private bool? _internalToggle;

    // Unity & Base methods --------------------------------

    private void Awake()
    {
      SetUpdateTime();
    }

    private void Start()
    {
      if (_useNoiseOffset) {
        SetNoiseOffset();
      }
    }

    private void Update()
    {
      // Don't update if there is no instance
      if (!Instance.IsUpdateReady) {
        return;
      }

      // Don't update if the toggle is off
      if (_internalToggle == null || !_internalToggle.Value) {
        return;
      }

      _timeSinceLastUpdate += Time.deltaTime;

      // Don't update if the update time hasn't been reached
      if (_timeSinceLastUpdate < _updateTime) {
        return;
      }

      // Reset time after updating
      _timeSinceLastUpdate = 0;

      float noise = GetNoiseValue();
      UpdateTextMesh(noise);
    }

    public override void OnChangeStateRequest(ParameterStateChange change)
    {
      // Don't update when the change is from another client while the noise is synchronized
      if (!change.IsEditorChange && !change.IsMine && _noiseSynchronization == NoiseSynchronization.SYNCHRONIZED) {
        return;
      }

      if (Instance.currentValue) {
        OnToggleOn();
      }
      else {
        OnToggleOff();
      }

      // This is recorded after the on or off handling so that OnToggleOff can still see whether
      // noise was running before this change.
      _internalToggle = Instance.currentValue;
    }

    public override void AddFieldsToJson(JObject json)
    {
      base.AddFieldsToJson(json);

      foreach (string value in ParameterEnumValues.DEFAULT_BOOLEAN_VALUES) {
        AddEnumValueToJson(json, value);
      }
    }

    // Custom methods --------------------------------

    private void OnToggleOn()
    {
      _timeSinceLastUpdate = 0;

      ResetBaseValueIfNecessary();
    }

    private void OnToggleOff()
    {
      // While the noise was running the text holds a noisy value, not a new base value
      if (_internalToggle != true) {
        ResetBaseValueIfNecessary();
      }

      // Reset the text mesh on toggle off
      UpdateTextMesh(_baseValue);
    }

    /// <summary>
    /// Resets the base value if the detected value is different from it.
    /// It is different if the text mesh value is updated within other scripts.
    /// </summary>
    private void ResetBaseValueIfNecessary()
    {
      float detectedValue = GetTextMeshValue();

      // This is an exact float comparison, so any parsed difference, however small, replaces the
      // base.
      if (detectedValue != _baseValue) {
        SetBaseValue(detectedValue);
      }
    }

    private void SetBaseValue(float newBaseValue)
    {
      _baseValue = newBaseValue;
    }

    private void SetUpdateTime()
    {
      _updateTime = 1.0f / _updateFrequency;
    }

    // Text Mesh ---------------------------------------

    private void UpdateTextMesh(float value)
    {
      string text = ConvertValueToText(value);

      _textMesh.text = text;
    }

    private float GetTextMeshValue()
    {
      bool success = float.TryParse(
        _textMesh.text,
        NumberStyles.Float,
        CultureInfo.InvariantCulture,
        out float value
      );

      // Text that cannot be parsed gives 0, which then becomes the base value.
      if (!success) {
        return 0;
      }

      if (_removeDecimalDot && !_useCustomStringFormat) {
        // This reverses the dot removal in ConvertValueToText. For example, with _decimals 2, the
        // text "1234" becomes 12.34.
        value /= Mathf.Pow(10, _decimals);
      }

      return value;
    }

    private float GetNoiseValue()
    {
      switch (_noiseType) {
        case NoiseType.RANDOM_RANGE:
          // Uniform jitter around the base. For example, base 5 with amplitude 0.3 gives a value
          // in [4.7, 5.3].
          return Random.Range(_baseValue - _noiseAmplitude, _baseValue + _noiseAmplitude);
        case NoiseType.PERLIN:
          if (!_useNoiseOffset) {
            return Shared.NoiseUtility.GetPerlinNoiseValue(_baseValue, _noiseSpeed, _noiseAmplitude);
          }
          return Shared.NoiseUtility.GetPerlinNoiseValue(_baseValue, _noiseSpeed, _noiseAmplitude, _noiseOffset);
        default:
          return _baseValue;
      }
    }

    private void SetNoiseOffset()
    {
      // A random offset in [0, 1000] makes each component sample a different part of the Perlin
      // noise. It is set only in Start, and only when _useNoiseOffset is true.
      _noiseOffset = Random.Range(0, 1000f);
    }

    private string ConvertValueToText(float value)
    {
      if (_useCustomStringFormat) {
        return value.ToString(_customStringFormat, CultureInfo.InvariantCulture);
      }

      // For example, _decimals 2 gives "F2", so 3.14159 becomes "3.14".
      string stringFormat = string.Format("F{0}", _decimals);
      string text = value.ToString(stringFormat, CultureInfo.InvariantCulture);

      if (_removeDecimalDot) {
        // For example, "3.14" becomes "314"; GetTextMeshValue divides by 10^_decimals to read it
        // back.
        text = text.Replace(".", "");
      }

      return text;
    }

    // Internal -------------------------------------

    private enum NoiseSynchronization
    {
      [InspectorName("Random")]
      RANDOM,
      [InspectorName("Synchronized")]
      SYNCHRONIZED
    }

  }
}
