/*
 * Switches a Canvas between world space and screen space overlay based on a string parameter.
 * Awake maps the first entry of _dropdownOptions to world space and the second to overlay, and
 * AddFieldsToJson publishes those names as the parameter's values. Before the switch to overlay,
 * the world-space RectTransform is saved in WorldSpaceCanvasState. It is reapplied after the
 * switch back, so the canvas returns to where it stood.
 */
using System.Collections.Generic;
using System.Linq;
using Echo.Shared;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario
{
    public class ParameterSwitchCanvasMode : ParameterComponent<StringInstance>
    {
        private const string DEFAULT_WORLD_SPACE_OPTION_NAME = "Klein Scherm";
        private const string DEFAULT_SCREEN_SPACE_OPTION_NAME = "Volledig Scherm";

        [Header("Create")]
        // We don't use the array from the StringInstance because those options are shared and can be edited in the CMS.
        [SerializeField] private string[] _dropdownOptions = { DEFAULT_WORLD_SPACE_OPTION_NAME, DEFAULT_SCREEN_SPACE_OPTION_NAME };

        [Header("Graphic Values")]
        [SerializeField] private Canvas _canvas;
    
        /// <summary>
        /// Filled once in Awake; the two options must differ, since Dictionary.Add throws on a
        /// duplicate key, and later edits to the options do not reach this map.
        /// </summary>
        private readonly Dictionary<string, RenderMode> _renderModeMap = new();
        
        /// <summary>
        /// Null until the first switch to overlay; each later return to world space reapplies it.
        /// </summary>
        private WorldSpaceCanvasState? _worldSpaceState;

        private void Awake()
        {
            _renderModeMap.Add(_dropdownOptions[0], RenderMode.WorldSpace);
            _renderModeMap.Add(_dropdownOptions[1], RenderMode.ScreenSpaceOverlay);
        }

        private void OnValidate()
        {
            if (Application.isPlaying && Instance.Controller != ParameterController.NONE)
            {
                var change = ParameterStateChange.Editor(Instance.ControllerActorNumber);
                OnChangeStateRequest(change);
                return;
            }
            
            // Outside play mode, or without a controller, the inspector is held to exactly two
            // options because Awake reads entries 0 and 1.
            if (_dropdownOptions.Length != 2)
            {
                Debug.LogWarning($"Dropdown options must have exactly 2 values. Resetting to default values.");
                _dropdownOptions = new[] { DEFAULT_WORLD_SPACE_OPTION_NAME, DEFAULT_SCREEN_SPACE_OPTION_NAME };
            }
        }

        public override void OnChangeStateRequest(ParameterStateChange change)
        {
            SwitchCanvasMode();
        }

        public override void AddFieldsToJson(JObject json)
        {
            base.AddFieldsToJson(json);
            
            foreach (var enumValue in _dropdownOptions)
            {
                AddEnumValueToJson(json, enumValue);
            }
        }

        private void SwitchCanvasMode()
        {
            // A value matching neither option only logs a warning and leaves the canvas as it is.
            if (!_renderModeMap.TryGetValue(Instance.currentValue, out var renderMode))
            {
                Debug.LogWarning($"[Parameter] Mode {Instance.currentValue} not found in parameter {Instance.Title}");
                return;
            }

            // Returning when the mode already matches also keeps an overlay request from
            // overwriting the saved world-space snapshot with overlay layout values.
            if (renderMode == _canvas.renderMode)
                return;

            switch (renderMode)
            {
                // The snapshot has to be taken while the canvas is still in world space, because
                // an overlay canvas sizes and places its RectTransform to fit the screen.
                case RenderMode.ScreenSpaceOverlay:
                    _worldSpaceState = new WorldSpaceCanvasState(_canvas); // Store state before switching.
                    _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                    break;
                
                case RenderMode.ScreenSpaceCamera:
                    Debug.LogWarning($"Screen space camera is not supported for canvas mode.");
                    break;
                
                case RenderMode.WorldSpace:
                    // The mode changes first so the restored transform is not replaced again; with
                    // no snapshot yet, the canvas keeps whatever transform it has.
                    _canvas.renderMode = RenderMode.WorldSpace;
                    _worldSpaceState?.ApplyTo(_canvas); // Restore state after switching.
                    
                    break;
            }
        }

        /// <summary>
        /// Copies the world position, rotation, local scale and sizeDelta of the canvas's
        /// RectTransform; as a readonly struct, a saved snapshot cannot change afterwards.
        /// </summary>
        private readonly struct WorldSpaceCanvasState
        {
            private readonly Vector3 _position;
            private readonly Quaternion _rotation;
            private readonly Vector3 _scale;
            private readonly Vector2 _size;

            public WorldSpaceCanvasState(Canvas canvas)
            {
                var rectTransform = canvas.GetComponent<RectTransform>();
                _position = rectTransform!.position;
                _rotation = rectTransform.rotation;
                _scale = rectTransform.localScale;
                _size = rectTransform.sizeDelta;
            }

            public void ApplyTo(Canvas canvas)
            {
                var rectTransform = canvas.GetComponent<RectTransform>();
                rectTransform!.position = _position;
                rectTransform.rotation = _rotation;
                rectTransform.localScale = _scale;
                rectTransform.sizeDelta = _size;
            }
        }
    }
}
