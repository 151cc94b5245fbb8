/*
 * Merges several child XR interaction providers into one. Each child's state change is relayed
 * here. The composite reports Ended only once every child has ended, and reports Performed when
 * any child performs while the composite is not already Performed. Started changes from children
 * are not relayed, and OverrideState passes the value on to each child.
 */
using System.Linq;
using UnityEngine;

namespace Echo.Scenario.InputProviders
{
    public class XRInteractionInputProviderComposite : XRInteractionInputProvider
    {
        [SerializeField]
        private XRInteractionInputProvider[] _inputProviders;

        #region UNITY EVENTS

        private void OnEnable()
        {
            foreach (XRInteractionInputProvider provider in _inputProviders)
            {
                provider.InteractionStateChanged += OnProviderInteractionStateChanged;
            }
        }

        private void OnDisable()
        {
            foreach (XRInteractionInputProvider provider in _inputProviders)
            {
                provider.InteractionStateChanged -= OnProviderInteractionStateChanged;
            }
        }

        #endregion

        public override void OverrideState(XRInteractionState newValue)
        {
            foreach (XRInteractionInputProvider provider in _inputProviders)
            {
                provider.OverrideState(newValue);
            }
        }

        #region PRIVATE METHODS
        
        private void OnProviderInteractionStateChanged(XRInteractionState newState)
        {
            // The composite's own OnInteraction calls use the default PHYSICAL source, so it marks
            // itself physically driven whatever source the child used.
            switch (newState)
            {
                case XRInteractionState.Ended:
                    // Children set CurrentState before raising InteractionStateChanged, so the
                    // reporting child already counts as Ended. Example: if A is Performed and B
                    // has just ended, nothing is reported; once A ends too, the composite ends.
                    if (_inputProviders.All(provider => provider.CurrentState == XRInteractionState.Ended))
                    {
                        OnInteractionEnded();
                    }
                    break;
                case XRInteractionState.Performed:
                    if (CurrentState != XRInteractionState.Performed)
                    {
                        OnInteractionPerformed();
                    }
                    break;
            }
        }
        
        #endregion
    }
}
