/*
 * Blinks GameObjects at a rate set by a float parameter, read as toggles per second. A change
 * request forces the objects off at 0 or on at infinity; any other value stores an interval of 1 /
 * frequency seconds. Update adds up frame time and flips the objects each time the interval is
 * reached. It reads the present state back from the first on-list object. With noise on, only the
 * base frequency is stored, and NoiseUtility recomputes the interval from it every frame, using an
 * offset drawn in Start.
 */
using Echo.Shared;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario
{
    public class ParameterToggleGameObjectsFrequency : ParameterComponent<FloatInstance>
    {
        private enum ToggleMode
        {
            [InspectorName("Toggle Active State")]
            ToggleActiveState,
            [InspectorName("Toggle Game Objects")]
            ToggleGameObjects
        }
        
        [Header("Graphic Values")]
        [SerializeField] private ToggleMode _toggleMode;

        [SerializeField] private GameObject[] _onGameObjects;

        [SerializeField] private GameObject[] _offGameObjects;
        
        [Header("Noise")]
        [SerializeField] private bool _useNoise;
        
        [SerializeField, Tooltip("If set to true, the noise will be different from other parameters that use noise.")] 
        private bool _useNoiseOffset = true;

        [SerializeField] private float _noiseAmplitude = 0.3f;

        [SerializeField] private float _noiseSpeed = 1.5f;
        
        /// <summary>
        /// Set only when noise is on; Update derives the interval from it every frame.
        /// </summary>
        private float _baseFrequency;
        private float _noiseOffset;
        /// <summary>
        /// Seconds between flips; a value of 4 gives 0.25, so a full on-off cycle takes 0.5
        /// seconds.
        /// </summary>
        private float _updateTime;
        private float _timeSinceLastUpdate;
        
        /// <summary>
        /// Sets the starting interval; a starting value of 0 gives a float interval of infinity,
        /// which the accumulated time never reaches.
        /// </summary>
        private void Awake()
        {
            SetUpdateTime(Instance.currentValue);
        }
        
        private void Start()
        {
            // The random offset is drawn once per component, so components using it get different
            // noise values from each other.
            if (_useNoise && _useNoiseOffset)
                _noiseOffset = Random.Range(0, 1000f);
        }

        private void OnValidate()
        {
            if (!Application.isPlaying || Instance.Controller == ParameterController.NONE)
                return;
            
            var change = ParameterStateChange.Editor(Instance.ControllerActorNumber);
            OnChangeStateRequest(change);
        }

        public override void OnChangeStateRequest(ParameterStateChange change)
        {
            var frequency = Instance.currentValue;
            
            switch (frequency)
            {
                // 0 and infinity are the fixed off and on states: the objects are set once, and
                // the stored interval is left unchanged.
                case 0:
                    UpdateGameObjects(false);
                    return;
                
                case Mathf.Infinity:
                    UpdateGameObjects(true);
                    return;
            }
            
            SetUpdateTime(frequency);
        }

        public override void AddFieldsToJson(JObject json)
        {
            base.AddFieldsToJson(json);
            
            AddWildcardToJson(json, ParameterWildcards.BOOLEAN_FLOAT_OFF_STATE_NAME, ParameterEnumValues.FALSE_DUTCH_NAME);
            AddWildcardToJson(json, ParameterWildcards.BOOLEAN_FLOAT_ON_STATE_NAME, ParameterEnumValues.TRUE_DUTCH_NAME);
        }
        
        private void SetUpdateTime(float frequency)
        {
            if (_useNoise)
            {
                _baseFrequency = frequency;
                return;
            }
            
            _updateTime = 1 / frequency;
        }
        
        private void Update()
        {
            if (!Instance.IsUpdateReady)
                return;

            // Values that ParameterWildcards treats as boolean floats keep the fixed state set by
            // OnChangeStateRequest instead of blinking.
            if (ParameterWildcards.IsBooleanFloat(Instance.currentValue))
                return;
            
            if (_useNoise)
            {
                // Recomputed from the base frequency every frame, so the noise keeps varying the
                // interval even while the parameter stays the same.
                _updateTime = 1 / _baseFrequency;
                _updateTime = _useNoiseOffset ? 
                    NoiseUtility.GetPerlinNoiseValue(_updateTime, _noiseSpeed, _noiseAmplitude, _noiseOffset) : 
                    NoiseUtility.GetPerlinNoiseValue(_updateTime, _noiseSpeed, _noiseAmplitude);
            }
            
            _timeSinceLastUpdate += Time.deltaTime;

            if (_timeSinceLastUpdate < _updateTime)
                return;

            // Resetting to 0 drops any overshoot past the interval, so each interval can last up
            // to one frame longer than 1 / frequency.
            _timeSinceLastUpdate = 0;
            var newValue = !GetActiveState();
            UpdateGameObjects(newValue);
        }

        private bool GetActiveState()
        {
            // The flip target comes from the scene, not a stored flag. An empty on-list reads as
            // off, so every flip turns objects on. activeInHierarchy is false under an inactive
            // parent even when the object itself is active.
            if (_onGameObjects.Length == 0)
                return false;
            
            return _onGameObjects[0].activeInHierarchy;
        }
        
        private void UpdateGameObjects(bool newValue)
        {
            switch (_toggleMode)
            {
                case ToggleMode.ToggleActiveState:
                    ToggleActiveState(newValue);
                    break;
                
                case ToggleMode.ToggleGameObjects:
                    ToggleGameObjects(newValue);
                    break;
            }
        }

        private void ToggleActiveState(bool value)
        {
            foreach (var gameObject in _onGameObjects)
            {
                if (gameObject == null)
                    continue;
                
                gameObject.SetActive(value);
            }
        }

        private void ToggleGameObjects(bool value)
        {
            foreach (var gameObject in _onGameObjects)
            {
                if (gameObject == null)
                    continue;
                
                gameObject.SetActive(value);
            }
            
            foreach (var gameObject in _offGameObjects)
            {
                if (gameObject == null)
                    continue;
                
                gameObject.SetActive(!value);
            }
        }
    }
}
