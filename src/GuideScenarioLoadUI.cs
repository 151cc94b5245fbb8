/*
 * Drives the guide's scenario start sequence in a fixed order. A play-mode button first checks the
 * daily AI limit and, for individual mode, whether AI content conflicts with several participants.
 * LoadScenario then locks the buttons and asks for confirmation, holding the chosen mode in
 * scenarioMode for the confirm handler. Confirming records the mode, prepares the content and
 * waits for exploring participants, after which the scene loads either automatically or from the
 * load button. Loading fades out the preview, sets up AI sessions when needed, loads the scene,
 * waits for participants to load and initialize it, then fades back in and raises
 * _onLoadingComplete.
 */
using System.Collections;
using Echo;
using Echo.Networking;
using Echo.Shared;
using OpenUtility.DelayedExecution;
using UnityEngine;
using UnityEngine.UI;
using Echo.Scenario;
using TMPro;
using UnityEngine.Localization;
using UnityEngine.Events;

public class GuideScenarioLoadUI : MonoBehaviour
{
    [Header("Localization Strings")]
    [SerializeField] private LocalizedString _scenarioLoadingPopupTitle = null;
    [SerializeField] private LocalizedString _scenarioLoadingPopupSingleplayer = null;
    [SerializeField] private LocalizedString _scenarioLoadingPopupMultiplayer = null;
    [SerializeField] private LocalizedString _scenarioLoadingPopupNoParticipantsTitle = null;
    [SerializeField] private LocalizedString _scenarioLoadingPopupNoParticipantsText = null;
    [SerializeField] private LocalizedString _scenarioLoadingButtonIntroduction = null;
    [SerializeField] private LocalizedString _scenarioLoadingButtonLoading = null;
    [SerializeField] private LocalizedString _scenarioLoadingButtonWaiting = null;
    [SerializeField] private LocalizedString _lobbyLoadingButtonLoading = null;
    [SerializeField] private LocalizedString _scenarioWarningTitle = null;
    [SerializeField] private LocalizedString _invidualModeAIConflictText = null;

    [Header("Components")]
    [SerializeField] private Button _loadSingleplayerButton = null;
    [SerializeField] private Button _loadMultiplayerButton = null;

    [SerializeField] private Button _loadSceneButton = null;
    [SerializeField] private GameObject _loadSceneIndicator = null; 
    [SerializeField] private TMP_Text _loadSceneButtonText = null;

    [Header("References")]
    [SerializeField] private GuideScenarioInfoHolder _infoHolder = null;
    [SerializeField] private GuideScenarioUIManager _uiManager = null;
    [SerializeField] private GuideMenuManager _menuManager = null;

    [Header("Localization")]
    [SerializeField] LocalizedString _dailyAIInteractionLimitReachedTitle = null;
    [SerializeField] LocalizedString _dailyAIInteractionLimitReachedText = null;

    [Header("Events")]
    [SerializeField] private UnityEvent _onLoadingComplete = null;
    
    /// <summary>
    /// Written when the confirmation popup opens and read when it is confirmed, so it carries the
    /// chosen mode between those two steps.
    /// </summary>
    private ScenarioPlayMode scenarioMode;

    void OnEnable()
    {
        // Every enable starts from the idle state, with the play-mode buttons shown and the load
        // button hidden.
        ResetLoadButtons();
    }

    public void LoadSinglePlayerScenario()
    {
        void Confirm()
        {
            var scenarioData = EchoGuide.scenario.SelectedScenario;
            var participantCount = EchoGuide.multiplayer.GetPlayerCountForScenario();
            // For example, 3 participants make this false, so individual mode with AI content
            // shows a warning instead of loading.
            var isOnlyParticipant = participantCount <= 1;
            
            if (scenarioData.UsesAIContent() && !isOnlyParticipant)
            {
                _menuManager.defaultPopup.OpenWithLocalizedText(_scenarioWarningTitle, _invidualModeAIConflictText);
                return;
            }
            
            LoadScenario(ScenarioPlayMode.INDIVIDUAL, _scenarioLoadingPopupSingleplayer);
        }

        // When a conversational scenario is past the daily AI limit, the popup is shown first and
        // loading continues only if the user confirms it.
        if (_infoHolder.ScenarioInfo.data.IsConversational() && EchoApp.GetHasReachedDailyAIInteractionLimit())
        {
            var popup = _menuManager.defaultPopup;

            popup.OpenWithLocalizedText(_dailyAIInteractionLimitReachedTitle, _dailyAIInteractionLimitReachedText);
            popup.onButtonConfirm += Confirm;

            return;
        }

        Confirm();
    }

    public void LoadMultiplayerScenario()
    {
        void Confirm()
        {
            LoadScenario(ScenarioPlayMode.GROUP, _scenarioLoadingPopupMultiplayer);
        }

        // Same limit check as single player; group mode has no participant-count check.
        if (_infoHolder.ScenarioInfo.data.IsConversational() && EchoApp.GetHasReachedDailyAIInteractionLimit())
        {
            var popup = _menuManager.defaultPopup;

            popup.OpenWithLocalizedText(_dailyAIInteractionLimitReachedTitle, _dailyAIInteractionLimitReachedText);
            popup.onButtonConfirm += Confirm;

            return;
        }

        Confirm();
    }

    private void LoadScenario(ScenarioPlayMode mode, LocalizedString popupText)
    {
        // All three buttons stay locked until a popup handler either resets them or the load
        // continues.
        _loadSingleplayerButton.interactable = false;
        _loadMultiplayerButton.interactable = false;
        _loadSceneButton.interactable = false;

        var popup = _menuManager.defaultPopup;
        
        if (popup != null)
        {
            // A scenario can start only with exploring participants in the lobby, with simulated
            // players, or in a debug build; otherwise the guide is told there are no participants,
            // and confirming just resets the buttons.
            if (EchoGuide.multiplayer.HasExploresInLobby || EchoGuide.multiplayer.HasFakePlayersConnected 
                || EchoApp.IsDebugBuild())
            {
                popup.OpenWithLocalizedText(_scenarioLoadingPopupTitle, popupText, true);
                popup.onButtonConfirm += OnScenarioLoadButtonClick;
                popup.onButtonCancel += ResetLoadButtons;

                scenarioMode = mode;
            }
            else
            {
                popup.OpenWithLocalizedText(_scenarioLoadingPopupNoParticipantsTitle, _scenarioLoadingPopupNoParticipantsText);
                popup.onButtonConfirm += ResetLoadButtons;
            }
        }
    }

    public void LoadScenarioScene()
    {
        StartCoroutine(ScenarioLoadRoutine());
    }

    // for whenever the guide moves back to the lobby
    public void DisplayLobbyLoadingFeedback()
    {
        // Same locked state as during preparation, but with the lobby loading text.
        DisablePlayModeButtons();
        
        _loadSceneButton.gameObject.SetActive(true);
        _infoHolder.backButton.interactable = false;
        _loadSceneButtonText.SetLocalizedString(_lobbyLoadingButtonLoading);
        _loadSceneIndicator.gameObject.SetActive(true);
    }

    private void OnScenarioLoadButtonClick()
    {
        // The mode is published to the session and the playing state before preparation starts.
        _uiManager.hasSelectedScenario = true;
        PUNSession.SetGuideProperty("ScenarioPlayMode", scenarioMode);
        EchoGuide.scenarioPlaying.CurrentPlayMode = scenarioMode;
        PrepareScenarioContent();
    }

    private void ResetLoadButtons()
    {
        EnablePlayModeButtons();

        _loadSceneButton.gameObject.SetActive(false);
        _loadSceneIndicator.gameObject.SetActive(false);
        _loadSingleplayerButton.interactable = true;
        _loadMultiplayerButton.interactable = true;
        _loadSceneButton.interactable = false;
        _infoHolder.backButton.interactable = true;
        
        // Restores the introduction text, which the loading and waiting states replace.
        _loadSceneButtonText.SetLocalizedString(_scenarioLoadingButtonIntroduction);
    }

    private void PrepareScenarioContent()
    {
        var scenarioData = EchoGuide.scenario.SelectedScenario;
        // Preparation is triggered here, then the coroutine waits for participants to report that
        // they are done.
        EchoGuide.PrepareScenarioForOrganization(scenarioData);

        StartCoroutine(WaitForExploresToFinishPreparation());
    }

    private IEnumerator ScenarioLoadRoutine()
    {
        _loadSceneButton.interactable = false;
        _loadSceneButtonText.SetLocalizedString(_scenarioLoadingButtonLoading);
        _loadSceneIndicator.gameObject.SetActive(true);

        // hide the preview
        var spectating = EchoGuide.spectating;
        // The view grid must be fully faded out before the loading screen appears.
        var fadeOperation = spectating.FadeViewGrid(false);
        
        while (!fadeOperation.IsDone) 
            yield return null;

        var loadingScreen = spectating.EnableLoadingScreen();

        // check if AI scenario, and then initialize AI characters
        var scenarioData = EchoGuide.scenario.SelectedScenario;
        
        if (UsesAICharactersForScenario(scenarioData))
        {
            var ai = EchoGuide.ai;
            var currentUser = EchoGuide.authentication.currentUser;
            // AI session data is created before the scene loads, and only when the scenario
            // defines AI characters and the app allows AI features.
            yield return ai.CreateSessionDataForScenarioRoutine(currentUser, scenarioData);
        }
        
        var loadingIndicator = spectating.ResetLoadingIndicator();
        var sceneLoadOperation = EchoGuide.LoadScenarioForOrganization();

        while (!sceneLoadOperation.IsDone)
        {
            // The yield comes before the fill update, so the indicator shows the progress after
            // the frame just waited.
            yield return null;
            loadingIndicator.fillAmount = sceneLoadOperation.TotalPercentage;
        }

        StartCoroutine(WaitForExploresToFinishSceneLoad(loadingScreen));
    }

    bool UsesAICharactersForScenario(ScenarioData scenarioData)
    {
        var aiCharacters = scenarioData.scenarioContent.aiCharacters;
        // A null or empty character list needs no AI session.
        if (aiCharacters.IsNullOrEmpty())
        {
            return false;
        }
        
        return EchoApp.CanUseAIFeatures();
    }

    private IEnumerator WaitForExploresToFinishPreparation()
    {
        DisablePlayModeButtons();
        _loadSceneButton.gameObject.SetActive(true);
        _infoHolder.backButton.interactable = false;
        _loadSceneButtonText.SetLocalizedString(_scenarioLoadingButtonIntroduction);
        _loadSceneIndicator.gameObject.SetActive(true);

        var multiplayer = EchoGuide.multiplayer;

        // when running the simulation, wait a frame to check if there are actually no multiplayer exploring participants
        if (multiplayer.ExploresConnected <= 0 && multiplayer.HasFakePlayersConnected)
        {
            // With only simulated players nobody reports completion, so a single fixed-update wait
            // replaces the polling loop.
            yield return WaitFor.FixedUpdate;
        }
        else
        {
            // we want any connected participant in the multiplayer session to finish the preparation process 
            while (!multiplayer.ExploresCompletedScenarioPrepareProcess)
                yield return WaitFor.FixedUpdate;
        }

        _loadSceneIndicator.gameObject.SetActive(false);

        // if we are not running a scenario with multiple participants we don't have to wait and we can just go ahead and load the scene 
        if (!multiplayer.HasFakePlayersConnected && multiplayer.ExploresConnected == 0)
        {
            // Without any participants the guide loads manually through the load button and may
            // still go back.
            _infoHolder.backButton.interactable = true;
            _loadSceneButton.gameObject.SetActive(true);
        }
        else
        {
            // autoload scene for all the participants
            LoadScenarioScene();
        }
    }

    private IEnumerator WaitForExploresToFinishSceneLoad(FadeableElement loadingScreen)
    {
        _loadSceneButtonText.SetLocalizedString(_scenarioLoadingButtonWaiting);

        var multiplayer = EchoGuide.multiplayer;

        // when running the simulation, wait a frame to check if there are actually no multiplayer exploring participants
        if (multiplayer.ExploresConnected <= 0 && multiplayer.HasFakePlayersConnected)
        {
            yield return WaitFor.FixedUpdate;
        }
        else
        {
            // we want to wait for everyone to load in the scenario content
            while (!multiplayer.ExploresLoadedScenarioScene || !multiplayer.ExploresInitializedScenario)
                yield return WaitFor.FixedUpdate;
        }

        // The loading screen is removed only after every participant has loaded and initialized
        // the scenario; then the grid fades back in.
        loadingScreen.Disable();
        
        var fadeOperation = EchoGuide.spectating.FadeViewGrid(true);

        while (!fadeOperation.IsDone) 
            yield return null;
        
        // reset buttons for usability in clickable lobby
        _infoHolder.backButton.interactable = true;
        // Raised after the fade completes, so listeners run with the grid visible.
        _onLoadingComplete?.Invoke();
    }

    private void EnablePlayModeButtons()
    {
        var organization = EchoGuide.authentication.currentUser.organization_content;
        
        // Only supported modes are shown; a button for an unsupported mode is not hidden here and
        // keeps its current state, while DisablePlayModeButtons hides both.
        if (organization.SupportsPlayMode(ScenarioPlayMode.INDIVIDUAL))
            _loadSingleplayerButton.gameObject.SetActive(true);
        
        if (organization.SupportsPlayMode(ScenarioPlayMode.GROUP))
            _loadMultiplayerButton.gameObject.SetActive(true);
    }
    
    private void DisablePlayModeButtons()
    {
        _loadSingleplayerButton.gameObject.SetActive(false);
        _loadMultiplayerButton.gameObject.SetActive(false);
    }
}
