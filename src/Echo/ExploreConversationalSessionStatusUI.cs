/*
 * This controls entering and leaving a conversational scenario session. Each time the object is
 * enabled, it checks the selected scenario's meta data; if auto start is set, it starts the cached
 * scenario player one frame later through a coroutine. A back press ends the session and raises
 * the serialized leave event, either at once in VR mode or after a localized confirm popup
 * otherwise. OnBackConfirmed is public and is also called by the page decorator, which is why the
 * popup strings are exposed as properties. Awake caches the player and a parent
 * ExploreMenuManager, so both must exist by then.
 */
using Echo.Scenario;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;

namespace Echo
{
    public class ExploreConversationalSessionStatusUI : MonoBehaviour
    {
        [Header("Localization Strings")]
        [SerializeField]
        private LocalizedString statusPopupLeaveSessionTitle;
        [SerializeField]
        private LocalizedString statusPopupLeaveSessionText;
        [Header("Explore Status Events")]
        [SerializeField]
        private UnityEvent onLeaveSession;

        private ExploreMenuManager _exploreMenuManager;
        private ScenarioPlayer _scenarioPlayer;

        public LocalizedString StatusPopupLeaveSessionTitle => statusPopupLeaveSessionTitle;

        public LocalizedString StatusPopupLeaveSessionText => statusPopupLeaveSessionText;

        private void Awake()
        {
            // The player is read once here; a player assigned to EchoExplore.scenarioPlaying after
            // Awake is not picked up.
            _scenarioPlayer = EchoExplore.scenarioPlaying;
            _exploreMenuManager = GetComponentInParent<ExploreMenuManager>();
        }

        private void OnEnable()
        {
            // This runs on every enable, so reopening the page can auto start the selected
            // scenario again.
            AutoStartSelectedScenarioIfPossible();
        }

        private void AutoStartSelectedScenarioIfPossible()
        {
            Debug.Log($"[{nameof(ExploreConversationalSessionStatusUI)}] Checking for auto start.");

            if (!EchoExplore.scenario.SelectedScenario.scenarioContent.meta.usesAutoStart)
            {
                return;
            }

            Debug.Log($"[{nameof(ExploreConversationalSessionStatusUI)}] Scenario uses auto start, starting scenario.");

            // The start is deferred to a coroutine rather than being made inside OnEnable.
            StartCoroutine(StartScenarioCoroutine());
        }

        /// <summary>
        /// ContextMenu also makes this callable from the component's context menu in the Unity
        /// editor.
        /// </summary>
        [ContextMenu("OnBackButtonPressed")]
        public void OnBackButtonPressed()
        {
            if (EchoExplore.CurrentExploreMode == ExploreMode.VR)
            {
                OnBackConfirmed();
                RaiseLeaveSessionEvent();

                return;
            }

            _exploreMenuManager.defaultPopup
                .OpenWithLocalizedText(statusPopupLeaveSessionTitle, statusPopupLeaveSessionText, true);

            // Handlers are added in this order, so the scenario is cleaned up before the leave
            // event fires.
            _exploreMenuManager.defaultPopup.onButtonConfirm += OnBackConfirmed;
            _exploreMenuManager.defaultPopup.onButtonConfirm += RaiseLeaveSessionEvent;
        }

        public void OnBackConfirmed()
        {
            ScenarioState currentState = _scenarioPlayer.CurrentState;

            // This relies on the order of ScenarioState values: only states from COUNTDOWN up to
            // but not including FINISHING get StopScenario; earlier states and FINISHING or later
            // skip it.
            if (currentState >= ScenarioState.COUNTDOWN && currentState < ScenarioState.FINISHING)
            {
                _scenarioPlayer.StopScenario();
            }

            // Runs whatever the state was, including when StopScenario was skipped.
            _scenarioPlayer.ResetScenarioStateValues();

            if (EchoApp.CanUseAIFeatures())
            {
                EchoExplore.ai.ClearLoadedSessionData();
            }
        }

        private void RaiseLeaveSessionEvent()
        {
            onLeaveSession?.Invoke();
        }

        private System.Collections.IEnumerator StartScenarioCoroutine()
        {
            // Yields one frame so that StartScenario runs after the enabling call has returned.
            yield return null;

            _scenarioPlayer.StartScenario();
        }
    }
}
