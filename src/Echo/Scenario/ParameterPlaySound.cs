/*
 * Plays, stops or queues audio on one AudioSource from a string parameter whose value names a
 * clip. Every state change reads the instance's current value. "Geen" or "None" stop playback,
 * "Ingebouwd" plays the clip the source held at Awake, and any other value is looked up by name in
 * the clip array. The chosen playback behavior decides whether a new clip interrupts the one
 * playing, waits for it, or is dropped. Pause, stop and continue callbacks pause the source, stop
 * it together with any queued clip, or restart it.
 */
using Newtonsoft.Json.Linq;
using System.Collections;
using UnityEngine;

namespace Echo.Scenario
{
   public class ParameterPlaySound : ParameterComponent<StringInstance>
   {
      #region MonoBehavior Functions

      [Header("Graphic Values")]
      [SerializeField]
      private SoundPlaybackBehavior _playbackBehavior;
      [SerializeField]
      private AudioSource _audioSource;
      [SerializeField]
      private AudioClip[] _audioClips;

      /// <summary>
      /// Policy for a new clip while another is playing: interrupt it, queue behind it, or ignore
      /// the request.
      /// </summary>
      private enum SoundPlaybackBehavior
      {
         [InspectorName("InterruptAndReplace")]
         INTERRUPT_AND_REPLACE,

         [InspectorName("WaitAndPlay")]
         WAIT_AND_PLAY,

         [InspectorName("DoNothing")]
         DO_NOTHING
      }

      private void Awake()
      {
         // Captured before any parameter change replaces the clip, so "Ingebouwd" can play the
         // source's original clip later.
         _defaultAudioClipValue = _audioSource.clip;
      }

      private void OnValidate()
      {
         // Inspector edits re-apply the current value only in play mode and only when a controller
         // is set.
         if (Application.isPlaying == false || Instance.Controller == ParameterController.NONE)
         {
            return;
         }

         var change = ParameterStateChange.Editor(Instance.ControllerActorNumber);
         OnChangeStateRequest(change);
      }
	  #endregion

      #region Parameter

      /// <summary>
      /// The change argument is not read; what plays depends only on Instance.currentValue.
      /// </summary>
      public override void OnChangeStateRequest(ParameterStateChange change)
      {
         PlaySound();
      }
      
      public override void AddFieldsToJson(JObject json)
      {
         base.AddFieldsToJson(json);
         // The JSON value list starts with "Geen" and "Ingebouwd", followed by clip names in array
         // order; PlaySound also accepts "None".
         AddEnumValueToJson(json, "Geen");
         AddEnumValueToJson(json, "Ingebouwd");
         foreach (var audioClip in _audioClips)
         {
            AddEnumValueToJson(json, audioClip.name);
         }
      }
      
      public override void OnPause()
      {
         base.OnPause();
         if (_audioSource.isPlaying)
         {
            _audioSource.Pause();
         }
      }

      public override void OnStop()
      {
         base.OnStop();
         StopAudio();
      }

      public override void OnContinue()
      {
         base.OnContinue();
         // Playback restarts only if nothing is playing and the current value is not a none
         // string, so a "Geen" selection stays silent after continue.
         if (_audioSource.isPlaying == false && !ParameterEnumValues.IsNoneString(Instance.currentValue))
         {
            _audioSource.Play();
         }
      }

	  #endregion

      #region Internal 
      
      private void PlaySound()
      {
         var selectedAudioClipName = Instance.currentValue;
         // Null or empty values leave playback as it is.
         if (string.IsNullOrEmpty(selectedAudioClipName))
         {
            return;
         }

         switch (selectedAudioClipName)
         {
            case "Geen":
            case "None":
            {
               StopAudio();
               return;
            }
            case "Ingebouwd":
            {
               PlayAudioClipBasedOnPlaybackBehavior(_defaultAudioClipValue);
               return;
            }
         }

         var newAudioClip = GetAudioClipUsingSoundName(selectedAudioClipName);
         if (newAudioClip == null)
         {
            Debug.LogWarning($"[Parameter] Audio clip {selectedAudioClipName} not found in parameter {Instance.Title}");
            return;
         }

         PlayAudioClipBasedOnPlaybackBehavior(newAudioClip);
      }

      private void PlayAudioClipBasedOnPlaybackBehavior(AudioClip audioClip)
      {
         switch (_playbackBehavior)
         {
            case SoundPlaybackBehavior.INTERRUPT_AND_REPLACE:
            {
               InterruptAndReplaceWithAudioClip(audioClip);
               break;
            }
            case SoundPlaybackBehavior.WAIT_AND_PLAY:
            {
               WaitAndPlayAudioClip(audioClip);
               break;
            }
            case SoundPlaybackBehavior.DO_NOTHING:
            {
               // DO_NOTHING plays the clip only when the source is idle; while audio plays, the
               // request is dropped.
               if (!_audioSource.isPlaying)
               {
                  PlayAudioClip(audioClip);
               }
               break;
            }
         }
      }

      private void InterruptAndReplaceWithAudioClip(AudioClip audioClip)
      {
         if (_audioSource.isPlaying)
         {
            _audioSource.Stop();
         }
         PlayAudioClip(audioClip);
      }

      private void WaitAndPlayAudioClip(AudioClip audioClip)
      {
         // When a wait is already running, only the queued clip is replaced, so the last request
         // wins. Queuing A and then B while C plays gives C followed by B.
         if (_waitAndPlayRoutine != null)
         {
            _audioClipInWaiting = audioClip;
            return;
         }
         if (_audioSource.isPlaying)
         {
            _audioClipInWaiting = audioClip;
            _waitAndPlayRoutine = StartCoroutine(PlayAudioClipAfterAudioSourceFinished());
            return;
         }
         PlayAudioClip(audioClip);
      }

      private AudioClip GetAudioClipUsingSoundName(string soundName)
      {
         foreach (var clip in _audioClips)
         {
            if (clip.name == soundName)
            {
               return clip;
            }
         }

         return null;
      }

      private void PlayAudioClip(AudioClip audioClip)
      {
         _audioSource.clip = audioClip;
         _audioSource.Play();
      }

      private void StopAudio()
      {
         _audioSource.Stop();
         // Stopping also cancels the queued clip so it cannot start after the stop.
         if (_waitAndPlayRoutine != null)
         {
            StopCoroutine(_waitAndPlayRoutine);
            _waitAndPlayRoutine = null;
            _audioClipInWaiting = null;
         }
      }
      
      #endregion

      #region Coroutines
      
      private IEnumerator PlayAudioClipAfterAudioSourceFinished()
      {
         // Waits while the source plays or the instance is paused. A paused AudioSource reports
         // isPlaying as false, and the IsPaused check keeps the queued clip from starting during a
         // pause.
         while (_audioSource.isPlaying || Instance.IsPaused)
         {
            yield return null;
         }
         _audioSource.clip = _audioClipInWaiting;
         _audioSource.Play();
         _audioClipInWaiting = null;
         // Clearing the handle lets the next WAIT_AND_PLAY request start a fresh wait instead of
         // only replacing the queued clip.
         _waitAndPlayRoutine = null;
      }
      
      #endregion
   
      #region Stored Variables

      private AudioClip _audioClipInWaiting;
      private Coroutine _waitAndPlayRoutine;
      private AudioClip _defaultAudioClipValue;

      #endregion
   }
}
