/*
 * Drives a Unity Animator from a string parameter. A non-empty value names an animator parameter:
 * a bool parameter is set true, a trigger is fired, and the value "None" turns off every bool this
 * component turned on. Awake caches the animator speed and a map from names to hashes, which
 * UpdateAnimation uses. The set of enabled bools is the state shared between UpdateAnimation and
 * the reset. Pause, continue and stop act on the animator's speed and enabled flag, and
 * AddFieldsToJson lists "None" and every animator parameter name as the allowed values.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario
{
    public class ParameterAnimator : ParameterComponent<StringInstance>
    {
        [Header("Graphic Values")]
        [SerializeField]
        private Animator _animator;

        /// <summary>
        /// Speed captured in Awake; OnPause sets speed to 0 and OnContinue puts this value back.
        /// </summary>
        private float _animatorSpeed;

        /// <summary>
        /// Holds only the bools this component set true, so a "None" value resets these and leaves
        /// bools set by anything else untouched.
        /// </summary>
        private readonly HashSet<AnimatorControllerParameter> _enabledBoolParameters =
            new HashSet<AnimatorControllerParameter>();

        /// <summary>
        /// Hashes are computed once so SetBool and SetTrigger can take int ids instead of hashing
        /// the name on every change.
        /// </summary>
        private readonly Dictionary<string, int> _nameToIdMap = new Dictionary<string, int>();

        private void Awake()
        {
            _animatorSpeed = _animator.speed;
            foreach (var parameter in _animator.parameters)
            {
                _nameToIdMap.Add(parameter.name, Animator.StringToHash(parameter.name));
            }
        }

        private void OnValidate()
        {
            // Checks run only in play mode and only when a controller is assigned.
            if (!Application.isPlaying || Instance.Controller == ParameterController.NONE)
            {
                return;
            }

            if (_animator == null)
            {
                return;
            }

            if (_animator.parameters.Length == 0)
            {
                return;
            }

            // Throw warning if trigger parameters exist and AcceptsDuplicateValueAssignment is set to false
            if (_animator.parameters.Any(parameter => parameter.type == AnimatorControllerParameterType.Trigger)
                && !Instance.AcceptsDuplicateValueAssignment)
            {
                Debug.LogWarning("The animator has trigger parameters. " +
                                 "It should accept duplicate value assignment.");
            }
        }

        public override void OnChangeStateRequest(ParameterStateChange change)
        {
            // Every state change re-applies the instance's current value; the change details are
            // not used.
            UpdateAnimation();
        }

        public override void AddFieldsToJson(JObject json)
        {
            base.AddFieldsToJson(json);

            // Add none string
            AddEnumValueToJson(json, "None");

            foreach (var parameter in _animator.parameters)
            {
                AddEnumValueToJson(json, parameter.name);
            }
        }

        private void UpdateAnimation()
        {
            var currentValue = Instance.currentValue;

            // A null or empty value does nothing, so any bools already enabled stay on.
            if (string.IsNullOrEmpty(currentValue))
            {
                return;
            }

            if (ParameterEnumValues.IsNoneString(currentValue))
            {
                ResetAndClearEnabledBoolParameters();
                return;
            }

            // Linear scan of the animator's parameters, matched on the exact name.
            var animatorParameter = GetAnimatorControllerParameterUsingCurrentValue();
            if (animatorParameter == null)
            {
                Debug.LogWarning($"[Parameter] {currentValue} not found in parameter animator {Instance.Title}");
                return;
            }

            // The lookup cannot miss here, because the name just matched a parameter from the same
            // list the map was built from in Awake.
            var parameterId = _nameToIdMap[currentValue];

            // Float and int parameters match no case and are ignored.
            switch (animatorParameter.type)
            {
                case AnimatorControllerParameterType.Bool:
                    // Bools stay true until "None" arrives, so bools pile up: for example "Open"
                    // then "Lit" leaves both true, and a later "None" sets both false.
                    _animator.SetBool(parameterId, true);
                    _enabledBoolParameters.Add(animatorParameter);
                    break;
                case AnimatorControllerParameterType.Trigger:
                    _animator.SetTrigger(parameterId);
                    break;
            }
        }

        private void ResetAndClearEnabledBoolParameters()
        {
            foreach (var boolParameter in _enabledBoolParameters)
            {
                _animator.SetBool(boolParameter.name, false);
            }

            _enabledBoolParameters.Clear();
        }

        private AnimatorControllerParameter GetAnimatorControllerParameterUsingCurrentValue()
        {
            foreach (var parameter in _animator.parameters)
            {
                if (parameter.name == Instance.currentValue)
                {
                    return parameter;
                }
            }

            return null;
        }

        public override void OnPause()
        {
            // Speed 0 freezes playback in place; the current state is kept for OnContinue.
            _animator.speed = 0;
        }

        public override void OnStop()
        {
            // Stop disables the animator, and OnContinue only restores the speed, not the enabled
            // flag.
            _animator.enabled = false;
        }

        public override void OnContinue()
        {
            _animator.speed = _animatorSpeed;
        }
    }
}
