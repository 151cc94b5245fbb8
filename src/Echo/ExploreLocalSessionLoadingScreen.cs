/*
 * Drives the Explore-mode loading screen for local sessions: each time the object is enabled, it
 * either unloads the current scenario scenes and returns to the lobby, or prepares and loads the
 * selected scenario. Loading runs as a chain of coroutines in a fixed order. AI session data comes
 * first when the scenario and app allow AI, then scene preparation, then scene loading, then a
 * wait for AI characters to finish initializing, while a fill image shows progress. On completion
 * it sets up the scenario player, opens a session menu page and raises a serialized event.
 * Unloading ends in the lobby, either on the login page or with its own event.
 */
using Echo.Auth;
using Echo.Networking;
using Echo.Scenario;
using Echo.Shared;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Echo.AI;

namespace Echo
{
    /// <summary>
    /// Displays a loading screen while scenarios are loaded or unloaded in Explore mode sessions.
    /// </summary>
    public class ExploreLocalSessionLoadingScreen : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private Auth0LoginManager _loginManager;
        [SerializeField] private ExploreMenuManager _menuManager;
        [SerializeField] private Image loadingIndicator;

        [Header("MenuPages")]
        [SerializeField] private MenuPage _interactableSessionPage;
        /// <summary>
        /// When this is unset, every scenario opens the interactable session page.
        /// </summary>
        [SerializeField] private Optional<MenuPage> _conversationalSessionPage;

        [Header("Events")]
        [SerializeField] private UnityEvent onLoadingComplete;
        [SerializeField] private UnityEvent onUnloadingComplete;

        /// <summary>
        /// This is the minimum number of seconds each progress loop waits, even when its operation
        /// finishes sooner.
        /// </summary>
        private const float MIN_LOADING_TIME = 1.5f;

        private void OnEnable() {
            ResetLoadingIndication();
            LoadOrUnloadScenarioScenes();
        }

        private void LoadOrUnloadScenarioScenes() {
            // The same enable toggles direction: scenes that are already loaded or loading get
            // unloaded, otherwise the selected scenario is loaded.
            if (EchoExplore.HasLoadedOrIsLoadingScenarioScenes) {
                UnloadScenarioScenes();
            }
            else {
                StartCoroutine(LoadScenarioRoutine());                
            }
        }

        private void ResetLoadingIndication() {
            loadingIndicator.fillAmount = 0f;
        }

        private IEnumerator PreScenarioLoadRoutine(ScenarioData scenario) {
            if (scenario.UsesAICharacters() && EchoApp.CanUseAIFeatures()) {
                Debug.Log($"[{nameof(LoadScenarioRoutine)}] Loading ai session data for scenario.");

                AISystem ai = EchoExplore.ai;
                UserInOrganization currentUser = EchoExplore.authentication.currentUser;
                yield return ai.CreateSessionDataForScenarioRoutine(currentUser, scenario);
            }
        }

        private IEnumerator LoadScenarioRoutine() {
            ScenarioData scenario = EchoExplore.scenario.SelectedScenario;

            yield return PreScenarioLoadRoutine(scenario);

            // The model is taken from those already loaded, matched on the scenario's model
            // identifier.
            var model = EchoExplore.models.GetLoadedModelByIdentifier(scenario.modelIdentifier);
            var loadInfo = new ScenarioLoadInfo() {
                scenarioTitle = scenario.scenarioContent.meta.title,
                scenarioIntroText = scenario.scenarioContent.meta.introText,
                interactionType = scenario.scenarioContent.meta.interactionType,
                aiCharacters = scenario.GetAICharacterTypes(),
                model = model,
                playMode = ScenarioPlayMode.INDIVIDUAL
            };

            // Preparation must finish before the scene load starts; together they fill the
            // indicator, with preparation taking the first half and loading the second.
            var prepareOperation = EchoExplore.PrepareScenarioForIndividualSession(loadInfo);            
            yield return AwaitAndDisplayScenarioScenePreparationOperationProgress(prepareOperation);

            ScenarioSceneLoadOperation load = EchoExplore.LoadScenarioForOrganization(loadInfo);            
            yield return AwaitAndDisplayScenarioSceneLoadOperationProgress(load);

            // A failed load skips the lobby scene load and goes straight to the login-state check,
            // so a logged-in user gets the unloading-complete event rather than the loading one.
            if (load.Failed) {
                OnLobbySceneLoaded();
            }
            else {
                yield return PostScenarioLoadRoutine(scenario);
            }
        }

        private IEnumerator PostScenarioLoadRoutine(ScenarioData scenario) {
            if (scenario.UsesAICharacters() && EchoApp.CanUseAIFeatures()) {
                // The component list is taken once and then checked every frame until none is
                // still initializing.
                AICharacterComponent[] characters = Shared.TaggedGameObjects.AI.GetComponentsInChildren<AICharacterComponent>();
                while (characters.Any(character => character.IsInitializing)) {
                    yield return null;
                }
            }

            OnLoadingComplete();
        }

        private void UnloadScenarioScenes() {
            ScenarioSceneUnloadOperation unload = EchoExplore.UnloadScenarioScenes();            
            StartCoroutine(AwaitAndDisplaySceneUnloadOperationProgress(unload));
        }
        
        private IEnumerator AwaitAndDisplaySceneUnloadOperationProgress(ScenarioSceneUnloadOperation operation) {
            float time = 0f;
            
            // The loop runs until the operation is done and at least MIN_LOADING_TIME has passed;
            // progress is shown as-is across the whole indicator.
            while (!operation.IsDone || time < MIN_LOADING_TIME) {
                time += Time.deltaTime;                
                float progress = operation.TotalPercentage;                
                loadingIndicator.fillAmount = progress;
                yield return null;
            }
            
            OnUnloadingComplete();
        }
        
        private IEnumerator AwaitAndDisplayScenarioScenePreparationOperationProgress(ScenarioPreparationOperation operation) {
            float time = 0f;
            
            while (!operation.IsDone || time < MIN_LOADING_TIME) {
                time += Time.deltaTime;                
                float progress = operation.TotalPercentage;
                // Preparation progress maps onto the first half of the indicator, so 0.6 done
                // shows 0.3.
                loadingIndicator.fillAmount = progress * 0.5f;
                yield return null;
            }
        }        
        
        private IEnumerator AwaitAndDisplayScenarioSceneLoadOperationProgress(ScenarioSceneLoadOperation operation) {
            float time = 0f;
            
            while (!operation.IsDone || time < MIN_LOADING_TIME) {
                time += Time.deltaTime;                
                float progress = operation.TotalPercentage;
                // Load progress maps onto the second half of the indicator, so 0.4 done gives 0.5
                // + 0.2 = 0.7.
                loadingIndicator.fillAmount = 0.5f + progress * 0.5f;
                yield return null;
            }
        }

        private void OnLoadingComplete() {
            ScenarioData scenario = EchoExplore.scenario.SelectedScenario;                                            
            InteractableData[] interactables = EchoExplore.interactables.GetLoadedInteractables();
            InteractableData[] scenarioInteractables = InteractableUtility.GetInteractableDataForScenario(scenario, interactables);
            
            ScenarioPlayer scenarioPlayer = EchoExplore.scenarioPlaying;
            // The play mode is set before Initialize, and the linked instance is fixed at 0 before
            // LoadScenario runs.
            scenarioPlayer.CurrentPlayMode = ScenarioPlayMode.LOCAL;            
            scenarioPlayer.Initialize(scenario, scenarioInteractables);            
            scenarioPlayer.SetLinkedScenarioInstance(0);
            
            scenarioPlayer.LoadScenario();
            
            // Conversational scenarios get their own page only when that optional page is
            // assigned; pages are opened by their object name.
            if (_conversationalSessionPage.HasValue) {
                string pageToOpen = scenario.IsConversational()                    
                    ? _conversationalSessionPage.Value.name
                    : _interactableSessionPage.name;
                    
                _menuManager.OpenPageByName(pageToOpen);                
            }
            else {
                _menuManager.OpenPageByName(_interactableSessionPage.name);
            }
            
            RaiseLoadingCompleteEvent();
        }

        private void OnUnloadingComplete() {
            EchoExplore.LoadDefaultLobbyScene(OnLobbySceneLoaded);
        }

        private void OnLobbySceneLoaded() {
            // Logged-out users land on the login page with scenario state reset and, when AI
            // features are usable, loaded AI session data cleared; logged-in users only get the
            // unloading-complete event.
            if (_loginManager.LoginState != LoginState.stateLoggedIn) {
                _menuManager.OpenPageByName("[Login]");                
                EchoExplore.scenarioPlaying.ResetScenarioStateValues();

                if (EchoApp.CanUseAIFeatures()) {
                    EchoExplore.ai.ClearLoadedSessionData();                    
                }
            }
            else {
                RaiseUnloadingCompleteEvent();
            }
        }
        
        private void RaiseUnloadingCompleteEvent() {
            onUnloadingComplete?.Invoke();
        }
        
        private void RaiseLoadingCompleteEvent() {
            onLoadingComplete?.Invoke();
        }
    }
}
