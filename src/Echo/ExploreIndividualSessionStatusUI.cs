/*
 * Shows short localized status messages as the explore state changes and handles leaving the
 * session. On enable it subscribes to state changes, applies the current state at once and
 * auto-starts the selected scenario when its metadata asks for it. On desktop, while a scenario
 * plays, holding the cursor control shows the scenario menu bar and player controls, and releasing
 * it hides them. Leaving stops any running scenario and resets it; VR leaves at once, and desktop
 * asks for confirmation first.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;

namespace Echo
{
	using Echo.Scenario;
	using Echo.Shared.Player;
	using TMPro;
	using UnityEngine.UI;

	public class ExploreIndividualSessionStatusUI : MonoBehaviour
	{
		#region Inspector

		[Header("Localization Strings")]
		[SerializeField] private LocalizedString statusScenarioLoadedText;
		[SerializeField] private LocalizedString statusScenarioStartText;
		[SerializeField] private LocalizedString statusScenarioPauseText;
		[SerializeField] private LocalizedString statusScenarioContinueText;
		[SerializeField] private LocalizedString statusScenarioStopText;
		[SerializeField] private LocalizedString statusPopupLeaveSessionTitle;
		[SerializeField] private LocalizedString statusPopupLeaveSessionText;

		[Header("Interface Components")]
		[SerializeField] private FadeableElement statusWindow;
		[SerializeField] private TMP_Text statusText;
		[SerializeField] private GameObject statusBar;
		[SerializeField] private Image statusProgressBar;
		[SerializeField] private TMP_Text statusProgressText;

		[Header("Desktop Scenario Controls")]
		[SerializeField] private FadeableElement scenarioMenuBar;
		[SerializeField] private FadeableElement scenarioPlayerControls;

		[Header("Explore Status Events")]
		[SerializeField] private UnityEvent onLeaveSession;

		[Header("Timings")]
		[SerializeField] private float hideStatusBarAfterSeconds = 3f;

		#endregion

		#region Explore Menu Status

		private ExploreMenuManager _exploreMenuManager;
		private ScenarioPlayer _scenarioPlayer;

		#endregion

		#region Explore State

		/// <summary>
		/// Counts as shown only when both parts are enabled, so if just one is visible a press
		/// enables both.
		/// </summary>
		private bool IsDisplayingMenuAndControls => scenarioMenuBar.IsEnabled && scenarioPlayerControls.IsEnabled;

		#endregion

		#region Lifecycle

		private void Awake()
		{
			// The scenario player is cached once here and used for auto start, stopping and
			// resetting.
			_scenarioPlayer = EchoExplore.scenarioPlaying;
			_exploreMenuManager = GetComponentInParent<ExploreMenuManager>();
		}

		private void OnEnable()
		{
			EchoExplore.ExploreStateChanged += OnExploreStateChanged;
			ToggleMenuIfDesktop(true);
			// The event fires only on changes, so the current state is applied directly to show
			// its text right away.
			OnExploreStateChanged(EchoExplore.CurrentState);
			AutoStartSelectedScenarioIfPossible();
		}

		private void OnDisable()
		{
			EchoExplore.ExploreStateChanged -= OnExploreStateChanged;
		}

		private void AutoStartSelectedScenarioIfPossible()
		{
			Debug.Log($"[ExploreIndividualSessionStatusUI] Checking for auto start.");
			// Checked every time the object is enabled, so re-enabling starts the selected
			// scenario again when auto start is set.
			if (EchoExplore.scenario.SelectedScenario.scenarioContent.meta.usesAutoStart == false)
			{
				return;
			}

			Debug.Log($"[ExploreIndividualSessionStatusUI] Scenario uses auto start, starting scenario.");
			_scenarioPlayer.StartScenario();
		}

		private void Update()
		{
			UpdateMenuAndScenarioControlVisibility();
		}

		private void UpdateMenuAndScenarioControlVisibility()
		{
			if (EchoExplore.CurrentExploreMode == ExploreMode.VR)
			{
				return;
			}

			if (EchoExplore.CurrentState != ExploreState.PLAYING_SCENARIO)
			{
				return;
			}

			var isDisplayingMenuAndControls = IsDisplayingMenuAndControls;
			// Press shows and release hides, so the menu and controls stay visible only while the
			// cursor control is held.
			if (DesktopPlayerController.CursorControl.wasPressedThisFrame && isDisplayingMenuAndControls == false)
			{
				ToggleMenuIfDesktop(true);
			}
			else if (DesktopPlayerController.CursorControl.wasReleasedThisFrame && isDisplayingMenuAndControls)
			{
				ToggleMenuIfDesktop(false);
			}
		}

		#endregion

		#region User Interaction

		[ContextMenu(nameof(OnBackButtonPressed))]
		public void OnBackButtonPressed()
		{
			if (EchoExplore.CurrentExploreMode == ExploreMode.VR)
			{
				OnBackConfirmed();
				RaiseLeaveSessionEvent();
				return;
			}

			_exploreMenuManager.defaultPopup.OpenWithLocalizedText(statusPopupLeaveSessionTitle, statusPopupLeaveSessionText);
			_exploreMenuManager.defaultPopup.onButtonConfirm += OnBackConfirmed;
			// Both handlers go on the confirm event, in the same order as the VR path: stop and
			// reset first, then raise the leave event.
			_exploreMenuManager.defaultPopup.onButtonConfirm += RaiseLeaveSessionEvent;
		}

		public void OnBackConfirmed()
		{
			var scenarioState = _scenarioPlayer.CurrentState;
			// Relies on the enum's declared order. Only states from STARTED to PAUSED inclusive
			// are stopped, but scenario values are reset in every case.
			if (scenarioState >= ScenarioState.STARTED && scenarioState <= ScenarioState.PAUSED)
			{
				_scenarioPlayer.StopScenario();
			}

			_scenarioPlayer.ResetScenarioStateValues();
			// AI session data is cleared only when AI features are usable.
			if (EchoApp.CanUseAIFeatures())
				EchoExplore.ai.ClearLoadedSessionData();
		}

		private void RaiseLeaveSessionEvent()
		{
			onLeaveSession?.Invoke();
		}

		#endregion

		#region Menu & Control Handling

		private void ToggleMenuIfDesktop(bool value)
		{
			if (EchoExplore.CurrentExploreMode == ExploreMode.VR)
			{
				return;
			}

			ToggleScenarioMenuBar(value);
			ToggleScenarioPlayerControls(value);
		}

		private void OnExploreStateChanged(ExploreState state)
		{
			// Without a status text field nothing is shown. States not listed below leave the
			// current text unchanged.
			if (statusText == null)
			{
				return;
			}

			switch (state)
			{
				case ExploreState.LOADED_SCENARIO: DisplayText(statusScenarioLoadedText); break;
				case ExploreState.PLAYING_SCENARIO: DisplayText(statusScenarioStartText); break;
				case ExploreState.PAUSED_SCENARIO: DisplayText(statusScenarioPauseText); break;
				case ExploreState.CONTINUED_SCENARIO: DisplayText(statusScenarioContinueText); break;
				case ExploreState.STOPPED_SCENARIO: DisplayText(statusScenarioStopText); break;
			}
		}

		#endregion

		#region Text

		private void DisplayText(LocalizedString text)
		{
			SetStatusText(text);
			if (EchoExplore.CurrentExploreMode == ExploreMode.VR)
			{
				return;
			}

			// The window appears without a fade, and a coroutine hides it after
			// hideStatusBarAfterSeconds.
			statusWindow.Enable(fade: false);
			StartCoroutine(HideWindowAfterSecondsRoutine());
		}

		private void SetStatusText(LocalizedString text)
		{
			LocalizationUtility.SetLocalizedString(this.statusText, text);
		}

		private IEnumerator HideWindowAfterSecondsRoutine()
		{
			yield return new WaitForSeconds(hideStatusBarAfterSeconds);
			statusWindow.Disable(fade: false);
		}

		#endregion

		#region Scenario Controls
		public void ToggleScenarioMenuBar(bool show)
		{
			if (show)
			{
				scenarioMenuBar.Enable(fade: false);
				return;
			}

			scenarioMenuBar.Disable(fade: false);
		}

		public void ToggleScenarioPlayerControls(bool show)
		{
			if (show)
			{
				scenarioPlayerControls.Enable(fade: false);
				return;
			}

			scenarioPlayerControls.Disable(fade: false);
		}
		#endregion
	}

}
