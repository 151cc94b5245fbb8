/*
 * Plays an AudioSource while a boolean parameter is true and stops it when the parameter is false,
 * optionally cutting playback after a fixed duration with a coroutine. Pause and stop silence it,
 * and continue re-applies the current value through OnChangeStateRequest.
 */
using System.Collections;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario
{
  public class ParameterToggleSound : ParameterComponent<BooleanInstance>
  {
    [Header("Graphic Values")]
    [SerializeField][Tooltip("The duration after which the sound should stop playing. If set to 0, the sound will not be stopped by the parameter.")] private float _duration;

    [SerializeField] private AudioSource _audioSource;
    private Coroutine _stopSoundAfterDurationRoutine;

    private void OnValidate()
    {
      // Inspector edits are re-applied as an editor change, but only in play mode and while a
      // controller is set.
      if (!Application.isPlaying || Instance.Controller == ParameterController.NONE) {
        return;
      }

      ParameterStateChange change = ParameterStateChange.Editor(Instance.ControllerActorNumber);
      OnChangeStateRequest(change);
    }

    public override void OnPause()
    {
      base.OnPause();

      ToggleSound(false);
    }

    public override void OnStop()
    {
      base.OnStop();

      ToggleSound(false);
    }

    public override void OnContinue()
    {
      base.OnContinue();

      // Make sure to play the toggle sound again
      int controllerActorNumber = Instance.ControllerActorNumber;
      int priority = 1;
      ChangeType changeType = ChangeType.USER_VALUE;
      // OnChangeStateRequest ignores the change it receives and reads Instance.currentValue, so
      // these fields only build a valid argument.
      ParameterStateChange change = new ParameterStateChange(controllerActorNumber, priority, changeType);

      OnChangeStateRequest(change);
    }

    public override void OnChangeStateRequest(ParameterStateChange change)
    {
      bool newValue = Instance.currentValue;

      ToggleSound(newValue);
    }

    public override void AddFieldsToJson(JObject json)
    {
      base.AddFieldsToJson(json);

      foreach (string value in ParameterEnumValues.DEFAULT_BOOLEAN_VALUES) {
        AddEnumValueToJson(json, value);
      }
    }

    private void ToggleSound(bool newValue)
    {
      if (newValue) {
        // A sound that is already playing is left alone, so its duration timer is not restarted.
        if (_audioSource.isPlaying) {
          return;
        }

        _audioSource.Play();

        // A duration of 0 leaves the sound playing until it is toggled off, paused or stopped, or
        // the clip ends.
        if (_duration == 0) {
          return;
        }

        if (_stopSoundAfterDurationRoutine != null) {
          // The earlier timer is cancelled so that it cannot cut the new playback short.
          StopCoroutine(_stopSoundAfterDurationRoutine);
        }
        _stopSoundAfterDurationRoutine = StartCoroutine(StopSoundAfterDurationRoutine());
      } else {
        if (_audioSource.isPlaying) {
          _audioSource.Stop();
        }
      }
    }

    private IEnumerator StopSoundAfterDurationRoutine()
    {
      yield return new WaitForSeconds(_duration);

      _audioSource.Stop();
    }
  }
}
