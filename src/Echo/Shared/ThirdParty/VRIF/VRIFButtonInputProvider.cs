using Echo.Scenario.InputProviders;
using UnityEngine;
using BNG;

namespace Echo.Shared.ThirdParty.VRIF
{
    /// <summary>
    /// This class takes a BNG button and invokes corresponding events in the interaction manager when the button is clicked.
    /// </summary>
    public class VRIFButtonInputProvider : ButtonInputProvider
    {
        [SerializeField] private BNG.Button _button;

        private void OnEnable()
        {
            _button.onButtonUp.AddListener(OnButtonUp);
            _button.onButtonDown.AddListener(OnButtonDown);
        }

        private void OnDisable()
        {
            _button.onButtonUp.RemoveListener(OnButtonUp);
            _button.onButtonDown.RemoveListener(OnButtonDown);
        }

        private void OnButtonDown()
        {
            InvokePressEvent(ParameterInputSource.PHYSICAL);
            InvokeHeldEvent(ParameterInputSource.PHYSICAL);
        }

        private void OnButtonUp()
        {
            InvokeReleaseEvent(ParameterInputSource.PHYSICAL);
        }
    }
}
