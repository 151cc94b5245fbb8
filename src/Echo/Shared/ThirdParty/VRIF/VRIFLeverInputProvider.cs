/*
 * Connects a lever to a handle input. Lever down raises the min event and lever up raises the max
 * event, both as physical input. OverrideState moves the lever to its minimum or maximum X
 * rotation to match a HandleState.
 */
using Echo.Scenario.InputProviders;
using UnityEngine;

namespace Echo.Shared.ThirdParty.VRIF
{
    public class VRIFLeverInputProvider : HandleInputProvider
    {
        [SerializeField] private BNG.Lever _lever;

        /// <summary>
        /// A new one-element array is created on each access.
        /// </summary>
        public override GameObject[] InputObjects => new[] { _lever.gameObject };

        private void OnEnable()
        {
            _lever.onLeverDown.AddListener(OnLeverDown);
            _lever.onLeverUp.AddListener(OnLeverUp);
        }

        private void OnDisable()
        {
            _lever.onLeverDown.RemoveListener(OnLeverDown);
            _lever.onLeverUp.RemoveListener(OnLeverUp);
        }

        public override void OverrideState(HandleState newValue)
        {
            float angle = GetAngleForHandleState(newValue);
            _lever.SetLeverAngle(angle);
        }

        private void OnLeverDown()
        {
            InvokeOnMinEvent(ParameterInputSource.PHYSICAL);
        }

        private void OnLeverUp()
        {
            InvokeOnMaxEvent(ParameterInputSource.PHYSICAL);
        }

        /// <summary>
        /// Any state other than AtMin and AtMax falls back to the minimum rotation.
        /// </summary>
        private float GetAngleForHandleState(HandleState state)
        {
            return state switch
            {
                HandleState.AtMin => _lever.MinimumXRotation,
                HandleState.AtMax => _lever.MaximumXRotation,
                _ => _lever.MinimumXRotation,
            };
        }
    }
}
