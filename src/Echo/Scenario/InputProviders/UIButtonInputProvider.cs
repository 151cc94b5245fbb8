/*
 * Reports each click of a UI Button as a physical press, and listens to the button only while
 * enabled.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Echo.Scenario.InputProviders
{
    public class UIButtonInputProvider : ButtonInputProvider
    {
        [SerializeField] private Button _button = null;

        /// <summary>
        /// Allocates a new one-element array on every read.
        /// </summary>
        public override GameObject[] InputObjects => new[] { _button.gameObject };

        private void OnEnable()
        {
            _button.onClick.AddListener(OnButtonClicked);
        }

        private void OnDisable()
        {
            _button.onClick.RemoveListener(OnButtonClicked);
        }

        private void OnButtonClicked()
        {
            InvokePressEvent(ParameterInputSource.PHYSICAL);
        }
    }
}
