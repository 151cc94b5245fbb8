/*
 * This keeps the logbook's list of entries and hands it to the tile list. Entries come from three
 * sources: playthroughs already loaded when Awake runs, each successful UploadPlayThroughData
 * request (rebuilt from that request's parameters), and a full download. The download replaces the
 * list; it runs on the first enable and whenever the explore state changes to
 * LEAVING_GUIDE_SESSION. A playthrough becomes an entry only if its scenario identifier resolves
 * to a known scenario. Email clicks on a tile ask the scenario system to email that stored
 * playthrough for the current user, and a feedback popup opens when the request returns.
 */
using System.Collections.Generic;
using Echo.Scenario;
using Echo.Scenario.Progress;
using Echo.Shared.Api;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Localization;
using OpenUtility.Data;

namespace Echo
{
    public class ExploreLogbookUIManager : MonoBehaviour
    {
        [Header("References")]
        [SerializeField]
        private ExploreLogbookTileList _tileList;

        [SerializeField]
        private ExploreMenuManager _manager;

        [Header("Localization")]
        [SerializeField]
        private LocalizedString _emailSendFeedbackTitle;
        [SerializeField]
        private LocalizedString _emailSendFeedbackText;

        private readonly List<LogbookEntry> _logbookEntries = new List<LogbookEntry>();

        private void Awake()
        {
            // Subscribed in Awake rather than OnEnable, so uploads and state changes are recorded
            // while the object is disabled.
            EchoExplore.scenario.ScenarioRequestFinished += OnScenarioRequestFinished;
            EchoExplore.ExploreStateChanged += OnExploreStateChanged;

            InitializeTileList();
        }

        private void OnEnable()
        {
            _tileList.EmailButtonClicked += OnEmailButtonClicked;
            // The email handler is attached before FillList because each tile captures the event's
            // delegate when it is created.
            _tileList.FillList(_logbookEntries);

            // didStart is still false on the first enable, before Start has run, so only the first
            // enable triggers a download; later enables redraw the stored entries.
            if (!didStart)
            {
                RefreshPlayThroughData();
            }
        }

        private void OnDisable()
        {
            _tileList.EmailButtonClicked -= OnEmailButtonClicked;
        }

        private void OnEmailButtonClicked(LogbookListEntry entry)
        {
            UserInOrganization userInOrganization = EchoExplore.authentication.currentUser;
            string playThroughIdentifier = entry.logbookEntryData.data.playThroughIdentifier;

            EchoExplore.scenario.EmailStoredUserPlayThroughData(userInOrganization, playThroughIdentifier, OnPlayThroughDataEmailSent);
        }

        private void OnPlayThroughDataEmailSent(RequestResult result)
        {
            // The popup opens whether or not the request succeeded.
            _manager.defaultPopup.OpenWithLocalizedText(_emailSendFeedbackTitle, _emailSendFeedbackText, false);
        }

        private void InitializeTileList()
        {
            PlayThroughData[] storedPlaythroughData = EchoExplore.scenario.GetLoadedPlayThroughData();

            if (storedPlaythroughData == null || storedPlaythroughData.Length == 0)
            {
                return;
            }

            for (int i = 0; i < storedPlaythroughData.Length; i++)
            {
                AddEntryForPlaythrough(storedPlaythroughData[i]);
            }
        }

        private void OnScenarioRequestFinished(string apiFunction, JObject parameters, RequestResult result)
        {
            if (!result.success)
            {
                return;
            }

            // Only uploads add entries. The entry is built from the parameters that were sent, not
            // from a server reply.
            if (apiFunction != "UploadPlayThroughData")
            {
                return;
            }

            // Each of these keys must be present in parameters; playthrough_content holds JSON
            // text that is deserialized into PlayThroughContent.
            PlayThroughData data = new PlayThroughData
            {
                playThroughDate = parameters["playthrough_date"].ToString(),
                playerIdentifier = parameters["player_identifier"].ToString(),
                playThroughIdentifier = parameters["playthrough_identifier"].ToString(),
                playThroughContent = JsonConvert.DeserializeObject<PlayThroughContent>(parameters["playthrough_content"].ToString())
            };

            // This only updates _logbookEntries; the tiles show it the next time FillList runs, on
            // enable or after a download.
            AddEntryForPlaythrough(data);
        }

        private void OnExploreStateChanged(ExploreState newState)
        {
            if (newState != ExploreState.LEAVING_GUIDE_SESSION)
            {
                return;
            }

            RefreshPlayThroughData();
        }

        private void RefreshPlayThroughData()
        {
            UserInOrganization currentUser = EchoExplore.authentication.currentUser;
            EchoExplore.scenario.DownloadPlayThroughData(currentUser, OnPlayThroughDataDownloaded);
        }

        private void OnPlayThroughDataDownloaded(DataRequestResult<PlayThroughData[]> result)
        {
            if (!result.success)
            {
                return;
            }

            PlayThroughData[] downloadedPlayThroughData = result.data;

            // A null or empty result returns before the clear below, so the existing entries stay.
            if (downloadedPlayThroughData == null || downloadedPlayThroughData.Length == 0)
            {
                return;
            }

            // A download replaces the list, including entries added from uploads.
            _logbookEntries.Clear();

            for (int i = 0; i < downloadedPlayThroughData.Length; i++)
            {
                AddEntryForPlaythrough(downloadedPlayThroughData[i]);
            }

            // When inactive, the redraw is left to OnEnable, which fills from the same list.
            if (isActiveAndEnabled)
            {
                _tileList.FillList(_logbookEntries);
            }
        }

        private void AddEntryForPlaythrough(PlayThroughData data)
        {
            ScenarioData scenario = EchoExplore.scenario.GetScenarioByIdentifier(data.playThroughContent.scenarioIdentifier);

            // Lookup failure is detected through an empty scenarioIdentifier on the returned
            // value, not through a null check.
            if (string.IsNullOrEmpty(scenario.scenarioIdentifier))
            {
                Debug.LogWarning($"Could not find scenario with id {data.playThroughContent.scenarioIdentifier} for playthrough with id {data.playThroughIdentifier}. This entry will not be added to the logbook.");
                return;
            }

            LogbookEntry logbookEntryData = new LogbookEntry(scenario.scenarioContent.meta.title, data);
            _logbookEntries.Add(logbookEntryData);
        }
    }
}
