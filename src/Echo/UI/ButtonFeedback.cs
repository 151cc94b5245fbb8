/*
 * With its disable option set, makes the button non-interactable while feedback is enabled and
 * interactable again when feedback is disabled.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Echo.Scenario;


namespace Echo.UI
{
    public class ButtonFeedback : MonoBehaviour
    {
        [Header("Feedback Settings")]
        [SerializeField]
        private bool _disableButtonOnFeedback;
        [SerializeField]
        private Button _button;

        public virtual void Enable(bool value)
        {
            // When the disable option is off, neither branch runs and the button is left as it is.
            if(value && _disableButtonOnFeedback)
            {
                _button.interactable = false;
            }

            else if(!value && _disableButtonOnFeedback)
            {
                _button.interactable = true;
            }   
        }
    }
}
