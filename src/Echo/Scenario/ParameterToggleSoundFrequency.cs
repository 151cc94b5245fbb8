/*
 * Turns a float parameter into a sound that depends on a frequency. Below 10 the loops are silent;
 * from 10 to 40, four tick loops are blended, a 50 Hz buzz fades in, and a coroutine plays
 * discrete ticks; from 40 up, the 50 Hz and 100 Hz buzzes crossfade. OnChangeStateRequest only
 * sets _internalFrequency, which Update and the coroutine read every frame.
 */
using System.Collections;
using Newtonsoft.Json.Linq;
using UnityEngine;

using Mathf = UnityEngine.Mathf;
using Random = UnityEngine.Random;

namespace Echo.Scenario
{
  public class ParameterToggleSoundFrequency : ParameterComponent<FloatInstance>
  {
    /// <summary>
    /// These entries are paired by index with _tickLayers, which Start builds in the same order.
    /// </summary>
    private float[] _layerFrequencies = new float[] { 10f, 15f, 20f, 25f }; // Frequencies of the loops

    [Header("Graphic Values")]
    [SerializeField] private AudioSource _discreteSource;
    [SerializeField] private AudioClip _tickClip;

    [Header("Tick Loop Layers (10–25Hz)")]
    [SerializeField] private AudioSource _layer10Hz;
    [SerializeField] public AudioSource _layer15Hz;
    [SerializeField] private AudioSource _layer20Hz;
    [SerializeField] private AudioSource _layer25Hz;

    [Header("Buzz Layers (50Hz and 100Hz)")]
    [SerializeField] private AudioSource _buzz50Hz;
    [SerializeField] private AudioSource _buzz100Hz;

    private AudioSource[] _tickLayers;

    private float _internalFrequency;
    private Coroutine _tickRoutine;

    private void Start()
    {
      _tickLayers = new[] { _layer10Hz, _layer15Hz, _layer20Hz, _layer25Hz };
      _tickRoutine = StartCoroutine(DiscreteTickRoutine());
    }

    private void OnValidate()
    {
      if (!Application.isPlaying || Instance.Controller == ParameterController.NONE) {
        return;
      }

      ParameterStateChange change = ParameterStateChange.Editor(Instance.ControllerActorNumber);
      OnChangeStateRequest(change);
    }

    public override void OnChangeStateRequest(ParameterStateChange change)
    {
      float instanceValue = Instance.currentValue;

      // A value of 0 means off and positive infinity means on, mapping to 0 and maxValue. Any
      // other value is clamped to the instance's min and max.
      if (instanceValue == 0) {
        ToggleSound(false);
      } else if (instanceValue == float.PositiveInfinity) {
        ToggleSound(true);
      } else {
        SetFrequency(instanceValue);
      }
    }

    public override void AddFieldsToJson(JObject json)
    {
      base.AddFieldsToJson(json);

      AddWildcardToJson(json, "false-float", "Uit");
      AddWildcardToJson(json, "true-float", "Aan");
    }

    private void SetFrequency(float newValue)
    {
      _internalFrequency = Mathf.Clamp(
        newValue,
        Instance.minValue,
        Instance.maxValue
      );
    }

    private void ToggleSound(bool newValue)
    {
      _internalFrequency = newValue ? Instance.maxValue : 0f;
    }

    // --- Full Audio Routing Logic ---
    private void Update()
    {
      // Don't update if there is no instance
      if (!Instance.IsUpdateReady) {
        return;
      }

      // Don't update if the wildcard is active
      if (ParameterWildcards.IsBooleanFloat(Instance.currentValue)) {
        return;
      }

      // The zones are under 10 (silent loops), 10 to under 40 (ticks), and 40 and up (buzz).
      // Frequencies between 0 and 10 still get discrete ticks from the coroutine.
      if (_internalFrequency < 10) {
        // Silence
        SetLoopVolumes(0f);
        StopBuzzes();
      }
      else if (_internalFrequency < 40) {
        // === Tick Loops (10–25Hz) ===
        BlendTickLoops(_internalFrequency);

        // Smooth 50 Hz transition
        HandleBuzz50Fade(_internalFrequency);
        _buzz100Hz.volume = 0;

        if (_buzz100Hz.isPlaying) {
          _buzz100Hz.Stop();
        }
      }
      else {
        // === Buzz Zone (40Hz–100Hz) ===
        SetLoopVolumes(0f);
        HandleBuzzBlend(_internalFrequency);
      }
    }

    // === Loop blending ===
    private void BlendTickLoops(float freq)
    {
      float totalWeight = 0f;
      float[] weights = new float[_tickLayers.Length];

      for (int i = 0; i < _tickLayers.Length; i++) {
        float diff = Mathf.Abs(freq - _layerFrequencies[i]);

        // Ease-in/out proximity falloff
        float weight = Mathf.Clamp01(1f - Mathf.Pow(diff / 5f, 2f)); // 5Hz wide falloff
        weights[i] = weight;
        totalWeight += weight;
      }

      for (int i = 0; i < _tickLayers.Length; i++) {
        // When all weights are 0, this guard avoids dividing by zero; the layers keep playing at
        // volume 0.
        float normalizedVolume = (totalWeight > 0f) ? weights[i] / totalWeight : 0f;
        _tickLayers[i].volume = normalizedVolume;

        if (!_tickLayers[i].isPlaying) _tickLayers[i].Play();
      }
    }

    // === Tick layer volume control ===
    private void SetLoopVolumes(float value)
    {
      foreach (var src in _tickLayers) {
        src.volume = value;

        if (src.isPlaying) {
          src.Stop();
        }
      }
    }

    // === 50Hz single buzz layer ===
    private void HandleBuzz50Fade(float freq)
    {
      float vol50 = 0f;

      // Over 30 to 45 Hz the buzz fades in with a smooth curve. For example, 37.5 Hz gives t = 0.5
      // and a volume of 0.5.
      if (freq >= 30f && freq < 45f) {
        // Smooth fade-in between 30–45
        float t = Mathf.InverseLerp(30f, 45f, freq);
        vol50 = Mathf.SmoothStep(0f, 1f, t);
      }
      else if (freq >= 45f) {
        vol50 = 1f;
      }

      _buzz50Hz.volume = vol50;
      if (vol50 > 0f && !_buzz50Hz.isPlaying) _buzz50Hz.Play();
      if (vol50 <= 0f && _buzz50Hz.isPlaying) _buzz50Hz.Stop();
    }

    // === 50Hz → 100Hz buzz layer blending ===
    private void HandleBuzzBlend(float freq)
    {
      float vol50 = 0f;
      float vol100 = 0f;

      if (freq >= 40f && freq < 70f) {
        float t = Mathf.InverseLerp(40f, 70f, freq);
        // Over 40 to 70 Hz the two buzzes crossfade. At 55 Hz, t = 0.5 and both volumes are 0.5.
        vol50 = Mathf.SmoothStep(1f, 0f, t);
        vol100 = Mathf.SmoothStep(0f, 1f, t);
      }
      else if (freq >= 70f) {
        vol50 = 0f;
        vol100 = 1f;
      }

      _buzz50Hz.volume = vol50;
      _buzz100Hz.volume = vol100;

      if (vol50 > 0f && !_buzz50Hz.isPlaying) _buzz50Hz.Play();
      if (vol100 > 0f && !_buzz100Hz.isPlaying) _buzz100Hz.Play();
      if (vol50 <= 0f && _buzz50Hz.isPlaying) _buzz50Hz.Stop();
      if (vol100 <= 0f && _buzz100Hz.isPlaying) _buzz100Hz.Stop();
    }

    private void StopBuzzes()
    {
      // The volume is zeroed only for a source that was playing.
      if (_buzz50Hz.isPlaying) {
        _buzz50Hz.Stop();
        _buzz50Hz.volume = 0;
      }

      if (_buzz100Hz.isPlaying) {
        _buzz100Hz.Stop();
        _buzz100Hz.volume = 0;
      }
    }

    // === Discrete Ticks (<40Hz) ===
    private IEnumerator DiscreteTickRoutine()
    {
      while (true) {
        // Calculate the tick interval from the current frequency
        if (_internalFrequency != 0 && _internalFrequency < 40f) {
          float tickInterval = 1f / _internalFrequency;

          yield return new WaitForSeconds(tickInterval);

          // The pitch varies by up to ±4% on each tick.
          _discreteSource.pitch = Random.Range(0.96f, 1.04f);
          _discreteSource.PlayOneShot(_tickClip);
        }
        else {
          // Otherwise the coroutine waits one frame and checks the frequency again.
          yield return null;
        }
      }
    }
  }
}
