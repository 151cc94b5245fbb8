/*
 * Blinks a shader keyword on a set of renderers at a rate given by a float parameter, read as
 * toggles per second. Start records each renderer's keyword state in _materialPropertyStates.
 * Update flips every entry and its keyword each time 1 / frequency seconds have passed, and
 * optional noise varies that interval every frame. A value of 0 forces the keyword off and
 * infinity forces it on, updating both the materials and the stored states.
 */
using Echo.Shared;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario
{
    // The material must have the property keyword enabled/disabled by default. (Such as "_EMISSION")
    public class ParameterToggleMaterialPropertyFrequency : ParameterComponent<FloatInstance>
    {
        [Header("Graphic Values")]
        [SerializeField] private string _materialProperty = "_EMISSION";
    
        [SerializeField] private Renderer[] _renderers;
        
        [Header("Noise")]
        [SerializeField] private bool _useNoise;
        
        [SerializeField, Tooltip("If set to true, the noise will be different from other parameters that use noise.")] 
        private bool _useNoiseOffset = true;

        [SerializeField] private float _noiseAmplitude = 0.3f;

        [SerializeField] private float _noiseSpeed = 1.5f;
        
        private float _baseFrequency;
        private float _noiseOffset;
        
        /// <summary>
        /// One flag per renderer, indexed with _renderers' indices in every loop, so it must match
        /// that array's length.
        /// </summary>
        private bool[] _materialPropertyStates;
        
        private float _updateTime;
        private float _timeSinceLastUpdate;
        
        /// <summary>
        /// Set at the end of InitializeRenderers; OnValidate waits for it because the state array
        /// is created in Start.
        /// </summary>
        private bool _initialized;
        
        private void Awake()
        {
            // Interval setup needs no renderers; the keyword states are read later, in Start.
            SetUpdateTime(Instance.currentValue);
        }

        private void Start()
        {
            InitializeRenderers();
            
            if (_useNoise && _useNoiseOffset)
                _noiseOffset = Random.Range(0, 1000f);
        }

        private void OnValidate()
        {
            if (!Application.isPlaying || Instance.Controller == ParameterController.NONE)
                return;
            
            if (!_initialized)
                return;

            var change = ParameterStateChange.Editor(Instance.ControllerActorNumber);
            OnChangeStateRequest(change);
        }

        public override void OnChangeStateRequest(ParameterStateChange change)
        {
            var frequency = Instance.currentValue;
            
            switch (frequency)
            {
                // A forced state is also written into _materialPropertyStates, so the next flip
                // starts from it.
                case 0:
                    SetMaterialPropertyOnRenderers(false);
                    return;
                
                case Mathf.Infinity:
                    SetMaterialPropertyOnRenderers(true);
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

            if (ParameterWildcards.IsBooleanFloat(Instance.currentValue))
                return;
            
            if (_useNoise)
            {
                // Recomputed every frame from the base frequency; e.g. a base of 2 gives an input
                // interval of 0.5 seconds before noise is applied.
                _updateTime = 1 / _baseFrequency;
                _updateTime = _useNoiseOffset ? NoiseUtility.GetPerlinNoiseValue(_updateTime, _noiseSpeed, _noiseAmplitude, _noiseOffset) : NoiseUtility.GetPerlinNoiseValue(_updateTime, _noiseSpeed, _noiseAmplitude);
            }
            
            _timeSinceLastUpdate += Time.deltaTime;

            if (_timeSinceLastUpdate < _updateTime)
                return;

            // Overshoot past the interval is dropped here, so each interval can run up to one
            // frame long.
            _timeSinceLastUpdate = 0;
            ToggleMaterialPropertyOnRenderers();
        }

        private void SetMaterialPropertyOnRenderers(bool value)
        {
            for (int i = 0; i < _renderers.Length; i++)
            {
                if (value)
                    _renderers[i].material.EnableKeyword(_materialProperty);
                else
                    _renderers[i].material.DisableKeyword(_materialProperty);
                
                _materialPropertyStates[i] = value;
            }
        }
        
        private void ToggleMaterialPropertyOnRenderers()
        {
            // Each renderer flips from its own stored state, so renderers that started in
            // different states stay out of step: one enabled and one disabled at Start swap on
            // every flip.
            for (int i = 0; i < _renderers.Length; i++)
            {
                var currentState = _materialPropertyStates[i];
                
                if (currentState)
                    _renderers[i].material.DisableKeyword(_materialProperty);
                else
                    _renderers[i].material.EnableKeyword(_materialProperty);
                
                _materialPropertyStates[i] = !currentState;
            }
        }

        private void InitializeRenderers()
        {
            // Reads the starting keyword state of each renderer's material instance, so the first
            // flip inverts whatever each one began with.
            _materialPropertyStates = new bool[_renderers.Length];
            
            for (int i = 0; i < _materialPropertyStates.Length; i++)
            {
                _materialPropertyStates[i] = _renderers[i].material.IsKeywordEnabled(_materialProperty);
            }

            _initialized = true;
        }
    }
}
