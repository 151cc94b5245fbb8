/*
 * Bridges a UI Toggle: user changes raise On or Off events with the default physical source, while
 * OverrideState sets the toggle silently.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Echo.Scenario.InputProviders
{
    public class UIToggleInputProvider : ToggleButtonInputProvider
    {
        [SerializeField] private Toggle _toggle = null;

        public override GameObject[] InputObjects => new[] { _toggle.gameObject };

        private void OnEnable() => _toggle.onValueChanged.AddListener(OnToggleValueChanged);
        private void OnDisable() => _toggle.onValueChanged.RemoveListener(OnToggleValueChanged);

        private void OnToggleValueChanged(bool isOn)
        {
            if (isOn) InvokeOnEvent();
            else InvokeOffEvent();
        }

        public override void OverrideState(ToggleState state)
        {
            // SetIsOnWithoutNotify keeps onValueChanged from firing, so a forced state raises no
            // On or Off event here.
            switch (state)
            {
                case ToggleState.Off:
                    _toggle.SetIsOnWithoutNotify(false);
                    break;
                case ToggleState.On:
                    _toggle.SetIsOnWithoutNotify(true);
                    break;
                default:
                    break;
            }
        }
    }
}
