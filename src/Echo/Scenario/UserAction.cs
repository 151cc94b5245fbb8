/*
 * Condition action that can be canceled; the flag stays set until OnRelease resets it together
 * with the base state.
 */
using UnityEngine;

namespace Echo.Scenario
{
    public class UserAction : ConditionAction
    {
        private bool _isCanceled = false;
        
        public override bool IsCanceled => _isCanceled;

        public override void OnRelease()
        {
            base.OnRelease();
            _isCanceled = false;
        }

        public void Cancel()
        {
            _isCanceled = true;
        }
    }
}
