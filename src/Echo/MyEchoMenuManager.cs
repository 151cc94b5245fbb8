/*
 * Menu manager for My Echo pages. It exposes the dashboard and, for editing, sets up the scenario
 * wizard with the entry before opening its "[ScenarioWizardConversation]" page.
 */
using Echo.My.UI;
using UnityEngine;

namespace Echo
{
	public class MyEchoMenuManager : MenuManager<MyEchoMenuPage>
	{
		#region My Echo UI

		[Header("My Echo UI")]
		[SerializeField] private MyEchoDashboardUIManager _dashboard;
		public MyEchoDashboardUIManager Dashboard => _dashboard;

		#endregion

		#region Scenario Wizard

		[Header("Scenario Wizard")]
		[SerializeField] private MyEchoScenarioWizard _scenarioWizard;

		public void OpenScenarioWizardInEditingMode(AICharacterScenarioEntry entry)
		{
			_scenarioWizard.SetupEditMode(entry);
			OpenPageByName("[ScenarioWizardConversation]");
		}

		#endregion
	}
}
