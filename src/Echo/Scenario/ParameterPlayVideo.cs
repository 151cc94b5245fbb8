/*
 * Drives a VideoPlayer from a string parameter whose value names a video. "Geen" or "None" stop
 * and rewind the player, and "Ingebouwd" plays the clip the player held at Awake. Any other name
 * is resolved from the serialized clip array or, for remote uploads, turned into a file path by a
 * video provider found under the tagged provider object and played by URL. Pause, continue and
 * stop callbacks map directly onto the player. The provider is looked up on first remote use and
 * cached once found.
 */
using Echo.Shared;
using Echo.Shared.Content;
using Newtonsoft.Json.Linq;
using System;
using UnityEngine;
using UnityEngine.Video;

namespace Echo.Scenario
{
   public class ParameterPlayVideo : ParameterComponent<StringInstance>
   {
       #region MonoBehaviour Functions
   
       [Header("Graphic Values")]
       [SerializeField]
       private VideoPlayer _player;
       [SerializeField] 
       private VideoRetrievalMethod _videoRetrieval;
       [SerializeField]
       private VideoClip[] _videoClips;
        
       private void Awake()
       {
           // Captured before any change swaps the clip, so "Ingebouwd" can return to the scene's
           // own clip.
           _defaultVideoClipValue = _player.clip;
       }
        
       private void OnValidate()
       {
           if (Application.isPlaying == false || Instance.Controller == ParameterController.NONE)
           {
               return;
           }

           var change = ParameterStateChange.Editor(Instance.ControllerActorNumber);
           // Inspector edits in play mode re-run playback for the current value, but only when a
           // controller is set.
           OnChangeStateRequest(change);
       }

       #endregion

       #region Parameter

       /// <summary>
       /// The change itself is ignored; only the current value selects what plays.
       /// </summary>
       public override void OnChangeStateRequest(ParameterStateChange change)
       {
           PlayVideo();
       }

       public override void AddFieldsToJson(JObject json)
       {
           base.AddFieldsToJson(json);
           // mediaUsage is set to 2 here, where ParameterSelectImageSprite sets 1. The value list
           // is "None", "Ingebouwd", then clip names in array order, and PlayVideo also accepts
           // "Geen".
           json["mediaUsage"] = 2;
           AddEnumValueToJson(json, "None");
           AddEnumValueToJson(json, "Ingebouwd");
           foreach (var videoClip in _videoClips)
           {
               AddEnumValueToJson(json, videoClip.name);
           }
       }
        
       public override void OnPause()
       {
           base.OnPause();
           if (_player.isPlaying)
           {
               _player.Pause();
           }
       }

       public override void OnContinue()
       {
           base.OnContinue();
           // Resumes only a paused player, so a stopped or never-started video stays stopped on
           // continue.
           if (_player.isPaused)
           {
               _player.Play();
           }
       }

       public override void OnStop()
       {
           base.OnStop();
           if (_player.isPlaying || _player.isPaused)
           {
               _player.Stop();
           }
       }

       #endregion

       #region Internal 
       
       private void PlayVideo()
       {
           var selectedVideoClipName = Instance.currentValue;
           // Null or empty values leave the player untouched.
           if (string.IsNullOrEmpty(selectedVideoClipName))
           {
               return;
           }

           switch (selectedVideoClipName)
           {
               case "Geen":
               case "None":
               {
                   ResetVideoPlayer();
                   return;
               }
               case "Ingebouwd":
               {
                   PlayVideo(_defaultVideoClipValue);
                   return;
               }
           }
           
           // Names other than the special values are resolved by the retrieval method; an
           // unhandled method throws.
           switch (_videoRetrieval)
           {
               case VideoRetrievalMethod.CLIENT_PROJECT_REFERENCE:
               {
                   PlayVideoClipUsingProjectReference(selectedVideoClipName);
                   break;
               }
               case VideoRetrievalMethod.REMOTE_USER_UPLOAD_REFERENCE:
               {
                   PlayVideoUsingRemoteReference(selectedVideoClipName);
                   break;
               }
               default:
                   throw new ArgumentOutOfRangeException();
           }
       }
       
       private void ResetVideoPlayer()
       {
           if (_player.isPlaying || _player.isPaused)
           {
               _player.Stop();
           }

           // The render texture is cleared only when the frame was not already 0, so a player that
           // is already at the start is left as is.
           if (_player.frame != 0)
           {
               _player.frame = 0;
               TextureUtility.ClearRenderTexture(_player.targetTexture);
           }
       }

       private void PlayVideoClipUsingProjectReference(string videoClipName)
       {
           var videoClip = GetVideoClipUsingProjectReference(videoClipName);
           if (videoClip == null)
           {
               Debug.LogWarning($"[Parameter] Video clip {videoClipName} not found in parameter {Instance.Title}");
               return;
           }
           PlayVideo(videoClip);
       }
       
       private VideoClip GetVideoClipUsingProjectReference(string videoClipName)
       {
           foreach (var clip in _videoClips)
           {
               if (clip.name == videoClipName)
               {
                   return clip;
               }
           }

           return null;
       }

       private void PlayVideoUsingRemoteReference(string videoClipName)
       {
           // Without a provider the request is dropped after the warning logged by
           // InitializeVideoProvider.
           if (!InitializeVideoProvider())
           {
               return;
           }
           
           string filePath = _videoProvider.GetFilePathOfVideo(videoClipName);
           if (filePath == null)
           {
               Debug.LogWarning($"[Parameter] Video clip {videoClipName} not found in parameter {Instance.Title}");
               return;
           }
           PlayVideo(filePath);
       }

       /// <summary>
       /// Plays a clip asset by switching the source to VideoClip, while the string overload
       /// switches it to Url. Both stop a playing video before assigning the new source.
       /// </summary>
       private void PlayVideo(VideoClip videoClip)
       {
           if (_player.isPlaying)
           {
               _player.Stop();
           }
           _player.source = VideoSource.VideoClip;
           _player.clip = videoClip;
           _player.Play();
       }

       private void PlayVideo(string videoUrl)
       {
           if (_player.isPlaying)
           {
               _player.Stop();
           }
           _player.source = VideoSource.Url;
           _player.url = videoUrl;
           _player.Play();
       }
       
       private bool InitializeVideoProvider()
       {
           // A found provider is cached. A failed lookup is not, so each later remote request
           // searches again and logs again.
           if (_videoProvider != null)
           {
               return true;
           }

           // The search includes inactive children of the tagged provider object.
           _videoProvider = TaggedGameObjects.Provider.GetComponentInChildren<IRemoteVideoProvider>(true);
           if (_videoProvider == null)
           {
               Debug.LogWarning($"Could not find video provider on {Instance.Controller}.");
           }

           return _videoProvider != null;
       }
       
       #endregion
      
      #region Stored Variables

      private IRemoteVideoProvider _videoProvider;
       
       private VideoClip _defaultVideoClipValue;

       #endregion
   }
}
