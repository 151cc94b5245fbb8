/*
 * Enables or disables the popup's two scenario-creation buttons according to account type and
 * license, and makes either button close the popup. Awake caches the authentication system, the
 * licensing system and the sibling Popup. Each OnEnable recomputes the button state and adds the
 * close listeners, and OnDisable removes them again, so repeated openings never stack handlers.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Echo.Create.UI
{
    using static AuthenticationSystem;

    public class AddScenarioPopup : MonoBehaviour
    {
        [Header("Buttons")]
        [SerializeField]
        private Button _simulationButton;
        [SerializeField]
        private Button _conversationButton;


        [Header("Availability Messages")]
        [SerializeField]
        private GameObject _availabilitySimulation;
        [SerializeField]
        private GameObject _availabilityConversation;


        private AuthenticationSystem _authentication;
        private LicenseSystem _licensing;
        private Popup _popup;




        private void Awake()
        {
            _authentication = EchoCreate.authentication;
            _licensing = EchoCreate.licensing;
            _popup = GetComponent<Popup>();
        }

        private void OnEnable()
        {
            EnableButtonsBasedOnLicenseType();
            AddListeners();
        }

        private void OnDisable()
        {
            RemoveListeners();
        }


        private void AddListeners()
        {
            _simulationButton.onClick.AddListener(_popup.Close);
            _conversationButton.onClick.AddListener(_popup.Close);
        }


        private void RemoveListeners()
        {
            _simulationButton.onClick.RemoveListener(_popup.Close);
            _conversationButton.onClick.RemoveListener(_popup.Close);
        }




        private void EnableButtonsBasedOnLicenseType()
        {
            // This is recomputed on every enable, so a change of user or license between openings
            // shows up the next time the popup opens.
            bool isIndividual = _authentication.currentUser.IsIndividualAccount();
            bool wantsAI = _licensing.GetWantsAIFeatures();

            _simulationButton.interactable = !isIndividual;  // Simulations can only be created with organization accounts
            _conversationButton.interactable = wantsAI;
            // Each availability message is shown exactly when its button is disabled. For example,
            // an individual account gets a greyed-out simulation button together with the
            // simulation message.
            _availabilitySimulation.SetActive(isIndividual);
            _availabilityConversation.SetActive(!wantsAI);
        }
    }
}
