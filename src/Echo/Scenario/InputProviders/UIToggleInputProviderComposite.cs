/*
 * Merges several UI toggle providers: an On or Off event from any child is raised again by this
 * provider, and an override is passed down to every child.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Echo.Scenario.InputProviders
{
    public class UIToggleInputProviderComposite : UIToggleInputProvider
    {
        [Header("Providers")]
        [SerializeField] private UIToggleInputProvider[] _toggleProviders = null;

        private void OnEnable()
        {
            // Subscriptions last only while enabled; the array must be assigned.
            foreach (UIToggleInputProvider provider in _toggleProviders)
            {
                provider.AddOnEventListener(OnToggleOnEvent);
                provider.AddOffEventListener(OnToggleOffEvent);
            }
        }

        private void OnDisable()
        {
            foreach (UIToggleInputProvider provider in _toggleProviders)
            {
                provider.RemoveOnEventListener(OnToggleOnEvent);
                provider.RemoveOffEventListener(OnToggleOffEvent);
            }
        }

        /// <summary>
        /// Children set their toggles without notify, so overriding them does not echo back through
        /// the forwarded events. The composite's own _toggle is left unchanged.
        /// </summary>
        public override void OverrideState(ToggleState state)
        {
            switch (state)
            {
                case ToggleState.Off:
                    foreach (var provider in _toggleProviders)
                        provider.OverrideState(ToggleState.Off);
                    break;
                case ToggleState.On:
                    foreach (var provider in _toggleProviders)
                        provider.OverrideState(ToggleState.On);
                    break;
                default:
                    break;
            }
        }

        private void OnToggleOffEvent()
        {
            InvokeOffEvent();
        }

        private void OnToggleOnEvent()
        {
            InvokeOnEvent();
        }
    }
}
