using System;
using Echo.Scenario;
using Echo.Scenario.Progress;
using UnityEngine;

namespace Echo
{
    /// <summary>
    /// Records the local player's progress in an individual session with the Explore's <see cref="ProgressTracker"/> and
    /// uploads it as a playthrough when the scenario stops, as the guide's ScenarioNetworkPlayer does for its explores.
    /// </summary>
    public class IndividualSessionRecorder : MonoBehaviour
    {
        [Header("References")]
        [SerializeField]
        private ScenarioPlayer _scenarioPlayer;
        [SerializeField]
        private ProgressTracker _progressTracker;

        private LocalPlayer _player;

        private void Awake()
        {
            _scenarioPlayer.ScenarioStateChanged += OnScenarioStateChanged;
        }

        private void OnDestroy()
        {
            _scenarioPlayer.ScenarioStateChanged -= OnScenarioStateChanged;
        }

        private void OnScenarioStateChanged(ScenarioState newState)
        {
            if (EchoExplore.SessionType != ExploreSessionType.INDIVIDUAL || _progressTracker.Tracking == ProgressTrackingType.NONE
                || !EchoExplore.authentication.HasAuthenticatedUser)
            {
                return;
            }

            switch (newState)
            {
                case ScenarioState.INITIALIZED_SCENARIO_VALUES:
                    _player = new LocalPlayer(EchoExplore.authentication.currentUser);
                    _progressTracker.Clear();
                    _progressTracker.Record(_player);
                    break;
                case ScenarioState.STOPPED:
                    ExportTrackedProgress();
                    break;
            }
        }

        private void ExportTrackedProgress()
        {
            if (!_progressTracker.HasRecorders)
            {
                Debug.Log("[IndividualSessionRecorder] Progress tracker does not have recorders. Aborting.");
                return;
            }

            if (!_progressTracker.HasReachedMinimumRecordingTime)
            {
                Debug.Log("[IndividualSessionRecorder] Minimum recording time not reached. Aborting.");
                return;
            }

            var playThroughData = new PlayThroughData();
            playThroughData.playThroughIdentifier = Guid.NewGuid().ToString();
            playThroughData.playThroughDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            playThroughData.playerIdentifier = _player.Id;
            playThroughData.playThroughContent = _progressTracker.GetPlayThroughContent(_player);

            EchoExplore.scenario.UploadPlayThrough(EchoExplore.authentication.currentUser, playThroughData);
        }

        private class LocalPlayer : IPlayer
        {
            private readonly UserInOrganization _user;

            public string Id => _user.id;
            public string Name => _user.name;

            public LocalPlayer(UserInOrganization user)
            {
                _user = user;
            }
        }
    }
}
