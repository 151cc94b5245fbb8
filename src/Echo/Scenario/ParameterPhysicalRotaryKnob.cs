/*
 * Links a rotary knob to a float parameter in both directions. A smooth knob passes angles
 * straight through as instance values and back. A snapping knob uses pairs built in Start, which
 * match each snap angle, in order, to evenly spaced instance values from min to max, and converts
 * by nearest match in both directions. Incoming changes follow the same skip rules as the other
 * physical inputs. Context-menu entries step the value one snap down or up.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario
{
    using InputProviders;
    
    public class ParameterPhysicalRotaryKnob : ParameterComponent<PhysicalRotaryKnobInstance>, IUserInputParameter
    {
        [Header("Graphic Values")]
        [SerializeField]
        private RotaryKnobInputProvider _rotaryKnob;
        
        /// <summary>
        /// Built in Start only for snapping knobs and left null for smooth ones. The snap
        /// conversions and the context-menu steps depend on it.
        /// </summary>
        private InstanceGraphicValuePair[] _snapValues;
        
        public ParameterInputProvider GetInputProvider() => _rotaryKnob;

        private void OnEnable()
        {
            _rotaryKnob.onUpdate.AddListener(OnRotaryKnobUpdate);
        }
        
        private void OnDisable()
        {
            _rotaryKnob.onUpdate.RemoveListener(OnRotaryKnobUpdate);
        }

        private void Start()
        {
            if (!_rotaryKnob.IsSmooth)
            {
                InitializeSnapValuePairs();
            }
        }

        public override void OnChangeStateRequest(ParameterStateChange change)
        {
            if (change.IsEmpty)
            {
                return;
            }
            // Initialization and editor changes always apply. Other changes are skipped when they
            // came from this client or under network synchronization.
            if (change.changeType != ChangeType.INITIALIZATION_VALUE && !change.IsEditorChange)
            {
                if (change.IsMine || Synchronization == ParameterComponentSynchronization.NETWORK)
                {
                    return;
                }
            }
            SetRotaryKnobStateManually(Instance.currentValue);
        }
        
        public override void AddFieldsToJson(JObject json)
        {
            base.AddFieldsToJson(json);
            
            json["generatesUserValues"] = true;

            // A smooth knob publishes no enum values, only the user-values flag.
            if (_rotaryKnob.IsSmooth)
            {
                return;
            }
            // A snapping knob publishes each snap identifier with its instance value. At least two
            // snaps are required because the spacing divides by the count minus one.
            AngleSnapValue[] angleSnapValues = _rotaryKnob.GetAngleSnapValues();
            if (angleSnapValues.Length < 2)
            {
                throw new InvalidOperationException("Rotary knob should have at least 2 snap values.");
            }
            float[] angleEnumValues = angleSnapValues.Select(value => value.angle).ToArray();
            float[] instanceEnumValues = GetInstanceSnapValues(angleEnumValues);
            for (int i = 0; i < angleSnapValues.Length; i++)
            {
                string enumIdentifier = angleSnapValues[i].GetIdentifier();
                float enumValue = instanceEnumValues[i];
                AddKeyValuePairToJson(json, enumIdentifier, enumValue);
            }
        }

        private void SetRotaryKnobStateManually(float newInstanceValue)
        {
            // In smooth mode the instance value is used directly as the angle; otherwise the angle
            // of the nearest snap is used.
            float newAngle = _rotaryKnob.IsSmooth ? newInstanceValue : _snapValues.GetClosestGraphicValue(newInstanceValue);
            _rotaryKnob.OverrideState(newAngle);
        }

        private void OnRotaryKnobUpdate(float newAngle)
        {
            // The controller's actor number is used only when physical interaction turned the
            // knob; otherwise -2 is passed.
            int callerActorNumber = _rotaryKnob.IsDrivenByPhysicalInteraction ? Instance.ControllerActorNumber : -2;
            // A snapping knob sends only snap instance values, never the raw angle.
            float newValue = !_rotaryKnob.IsSmooth ? _snapValues.GetClosestInstanceValue(newAngle) : newAngle;
            FloatValue state = FloatValue.User(newValue, callerActorNumber);
            Instance.SetValue(state, true);
        }

        private void InitializeSnapValuePairs()
        {
            float[] angleEnumValues = _rotaryKnob.GetAngleSnapValues().Select(value => value.angle).ToArray();
            float[] instanceEnumValues = GetInstanceSnapValues(angleEnumValues);
            
            _snapValues = new InstanceGraphicValuePair[instanceEnumValues.Length];
            for (int i = 0; i < _snapValues.Length; i++)
            {
                _snapValues[i] = new InstanceGraphicValuePair
                {
                    graphicValue = angleEnumValues[i],
                    instanceValue = instanceEnumValues[i]
                };
            }
        }

        /// <summary>
        /// Example: min 0 and max 10 with 3 snap angles give an interval of 5 and values 0, 5 and
        /// 10. The values come from repeated addition, so the last one can differ slightly from max
        /// through float rounding.
        /// </summary>
        private float[] GetInstanceSnapValues(float[] graphicSnapValues)
        {
            float[] instanceSnapValues = new float[graphicSnapValues.Length];
            float min = Instance.minValue;
            float range = Instance.maxValue - min;
            float interval = range / (graphicSnapValues.Length - 1);
            float currentValue = min;
            for (int i = 0; i < instanceSnapValues.Length; i++)
            {
                instanceSnapValues[i] = currentValue;
                currentValue += interval;
            }
            return instanceSnapValues;
        }

        [ContextMenu(nameof(TurnTowardsMinValue))]
        private void TurnTowardsMinValue()
        {
            float instanceValue = Instance.currentValue;
            // If the previous snap value equals the current value nothing is sent. Otherwise its
            // angle goes through OnRotaryKnobUpdate, so the step is sent as a user value.
            float previousInstanceValue = _snapValues.GetPreviousInstanceValue(instanceValue);
            if (previousInstanceValue == instanceValue)
            {
                return;
            }
            float angle = _snapValues.GetClosestGraphicValue(previousInstanceValue);
            OnRotaryKnobUpdate(angle);
        }
        
        [ContextMenu(nameof(TurnTowardsMaxValue))]
        private void TurnTowardsMaxValue()
        {
            float instanceValue = Instance.currentValue;
            // Mirrors TurnTowardsMinValue in the other direction, stepping to the next snap value.
            float nextInstanceValue = _snapValues.GetNextInstanceValue(instanceValue);
            if (nextInstanceValue == instanceValue)
            {
                return;
            }
            float angle = _snapValues.GetClosestGraphicValue(nextInstanceValue);
            OnRotaryKnobUpdate(angle);
        }
    }
}
