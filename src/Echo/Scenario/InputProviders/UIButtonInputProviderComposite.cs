/*
 * Combines several UI button providers into one: a press on any of them is raised again as a press
 * of this provider.
 */
using UnityEngine;

namespace Echo.Scenario.InputProviders
{
    public class UIButtonInputProviderComposite : UIButtonInputProvider
    {
        [Header("Providers")]
        [SerializeField] private UIButtonInputProvider[] _buttonProviders = null;

        private void OnEnable()
        {
            // Listeners are added on enable and removed on disable, so a disabled composite
            // forwards nothing; the array must be assigned.
            foreach (UIButtonInputProvider provider in _buttonProviders)
            {
                provider.AddPressListener(OnProviderButtonPressed);
            }
        }

        private void OnDisable()
        {
            foreach (UIButtonInputProvider provider in _buttonProviders)
            {
                provider.RemovePressListener(OnProviderButtonPressed);
            }
        }

        private void OnProviderButtonPressed()
        {
            InvokePressEvent(ParameterInputSource.PHYSICAL);
        }
    }
}
