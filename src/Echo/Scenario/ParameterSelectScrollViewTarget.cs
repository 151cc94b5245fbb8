/*
 * Scrolls a ScrollRect toward one of several titled RectTransforms chosen by a string parameter.
 * Each change looks up the first target whose title matches the current value. It then starts a
 * coroutine from ScrollViewUtility that moves the view with the configured speed and easing curve.
 * "None" and "Geen" leave the view where it is, and unknown titles only log a warning.
 */
using UnityEngine;
using UnityEngine.UI;
using Echo.Shared;
using Newtonsoft.Json.Linq;

namespace Echo.Scenario
{
   public class ParameterSelectScrollViewTarget : ParameterComponent<StringInstance>
   {
      #region MonoBehaviour Functions

      /// <summary>
      /// Pairs a title, which serves as a parameter value, with the RectTransform that the view
      /// scrolls to.
      /// </summary>
      [System.Serializable]
      private struct ScrollViewTarget 
      {
         public string title;
         public RectTransform transform;
      }
      
      [Header("Graphical Values")]
      [SerializeField] 
      private float _scrollSpeed = 1f;
      [SerializeField] 
      private ScrollRect _scrollRect;
      [SerializeField] 
      private EasingType _easing = EasingType.EASE_IN_OUT_SINE;
      [SerializeField]
      private ScrollViewTarget[] _targets;

      private void OnValidate()
      {
         if (Application.isPlaying == false || Instance.Controller == ParameterController.NONE)
         {
            return;
         }

         var change = ParameterStateChange.Editor(Instance.ControllerActorNumber);
         OnChangeStateRequest(change);
      }

      #endregion

      #region Parameter

      public override void OnChangeStateRequest(ParameterStateChange change)
      {
         ScrollViewTowardsTarget();
      }

      public override void AddFieldsToJson(JObject json)
      {
         base.AddFieldsToJson(json);
         // The value list is "None" followed by the target titles in array order.
         AddEnumValueToJson(json, "None");
         for (int i = 0; i < _targets.Length; i++)
         {
            AddEnumValueToJson(json, _targets[i].title);
         }
      }

      #endregion

      #region Internal

      private void ScrollViewTowardsTarget()
      {
         string selectedTargetName = Instance.currentValue;
         if (string.IsNullOrEmpty(selectedTargetName))
         {
            return;
         }

         // None values leave the scroll position unchanged rather than resetting it.
         if (selectedTargetName == "None" || selectedTargetName == "Geen")
         {
            return;
         }

         RectTransform targetTransform = GetScrollViewTargetTransform(selectedTargetName);
         if (targetTransform == null)
         {
            Debug.LogWarning($"Could not find target with title {selectedTargetName}");
            return;
         }

         EasingFunction easing = EasingFunctions.GetFunction(_easing);
         var enumorator = ScrollViewUtility.ScrollTowardsTransformRoutine(
            _scrollRect, targetTransform, _scrollSpeed, easing);
         // Runs as a coroutine on this component, so the scroll animates over frames instead of
         // jumping.
         StartCoroutine(enumorator);
      }

      private RectTransform GetScrollViewTargetTransform(string targetTitle)
      {
         // Titles are compared exactly, and the first matching target is used.
         for (int i = 0; i < _targets.Length; i++)
         {
            var target = _targets[i];
            if (target.title == targetTitle)
            {
               return target.transform;
            }
         }

         return null;
      }
      
      #endregion
   }
}
