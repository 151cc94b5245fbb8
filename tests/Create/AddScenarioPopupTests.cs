using Echo.Create.UI;
using Echo.Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Echo.Tests
{
    public class AddScenarioPopupTests : BackendTestBase
    {
        private const string CHRIS_TOKEN = "individual.chris.b81e6f2a0c974d53";

        [Fact]
        public void OnlyOrganisationAccountsMayAddSimulationScenarios()
        {
            Start(AppRoots.BuildCreate());
            var popupObject = new GameObject("Add Scenario");
            popupObject.SetActive(false);
            popupObject.AddComponent<CanvasGroup>();
            popupObject.AddComponent<Popup>();
            var chooser = popupObject.AddComponent<AddScenarioPopup>();
            var simulation = new GameObject("Simulation").AddComponent<Button>();
            var simulationUnavailable = new GameObject("Simulation unavailable");
            Set(chooser, "_simulationButton", simulation);
            Set(chooser, "_conversationButton", new GameObject("Conversation").AddComponent<Button>());
            Set(chooser, "_availabilitySimulation", simulationUnavailable);
            Set(chooser, "_availabilityConversation", new GameObject("Conversation unavailable"));

            SignIn(EchoCreate.authentication, ANNA_TOKEN);
            popupObject.SetActive(true);
            Assert.True(simulation.interactable);
            Assert.False(simulationUnavailable.activeSelf);

            popupObject.SetActive(false);
            EchoCreate.authentication.Logout();
            SignIn(EchoCreate.authentication, CHRIS_TOKEN);
            popupObject.SetActive(true);
            Assert.False(simulation.interactable);
            Assert.True(simulationUnavailable.activeSelf);
        }
    }
}
