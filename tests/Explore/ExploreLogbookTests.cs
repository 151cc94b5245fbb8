using System.Linq;
using Echo.Scenario;
using Echo.Scenario.Progress;
using Echo.Shared.Api;
using TMPro;
using UnityEngine;
using Xunit;
using static Echo.Tests.ExploreTestKit;

namespace Echo.Tests
{
    public class ExploreLogbookTests : BackendTestBase
    {
        /// <summary>The Explore signed in as Anna with her organisation's scenarios, and a menu for the logbook page.</summary>
        private static ExploreMenuManager SignedInMenu()
        {
            StartExplore();
            SignIn(EchoExplore.authentication, ANNA_TOKEN);
            DataRequestUpdate<ScenarioData>? update = null;
            UserInOrganization user = EchoExplore.authentication.currentUser;
            EchoExplore.scenario.DownloadScenarios(user, ScenarioDownloadOptions.ForUser(user), u => update = u);
            Assert.True(WaitForBackend(() => update?.IsDone == true));

            var menuObject = new GameObject("Menu");
            menuObject.SetActive(false);
            var menu = menuObject.AddComponent<ExploreMenuManager>();
            menu.defaultPopup = BuildPopup<Popup>(new GameObject("Popup"));
            return menu;
        }

        [Fact]
        public void LogbookListsTheUsersPlaythroughsAndMailsOne()
        {
            ExploreMenuManager menu = SignedInMenu();
            Transform listObject = LogbookPage(menu, out GameObject page);
            page.SetActive(true);

            Assert.Equal("No sessions yet", listObject.GetChild(0).GetComponent<TMP_Text>().text);
            Assert.True(WaitForBackend(() => listObject.GetChild(0).GetComponent<LogbookListEntry>() != null));
            EngineLoop.Run(1);
            Assert.Equal(3, listObject.childCount);
            var row = listObject.GetChild(0).GetComponent<LogbookListEntry>();
            Assert.Equal("Monitor alarm", Text(row, "_logbookEntryScenario"));
            Assert.Equal("00:12:34", Text(row, "_logbookEntryDuration"));

            row.MailSessionData();
            Assert.True(WaitForBackend(() => menu.defaultPopup.IsOpened));
            Assert.True(EngineLoop.RunUntil(() => Text(menu.defaultPopup, "popupText") == "The session is in your mailbox", 50));
            Assert.False(Get<GameObject>(menu.defaultPopup, "cancelButton").activeSelf);
        }

        [Fact]
        public void AnUploadedPlaythroughsRowHasItsOwnDate()
        {
            ExploreMenuManager menu = SignedInMenu();
            UserInOrganization user = EchoExplore.authentication.currentUser;
            var content = new PlayThroughContent { scenarioIdentifier = "b605869decac46509c8818cadf22b873", timings = new PlayThroughTimingData { timePlayed = "300" } };
            bool uploaded = false;
            // The date as the session recorders send it.
            EchoExplore.scenario.UploadPlayThrough(user, new PlayThroughData { playThroughDate = "2025-06-03 14:20:00", playerIdentifier = user.id,
                playThroughIdentifier = "5d0c8e4f2b7a4c61a9e3f1d2c4b6a8e0", playThroughContent = content }, result => uploaded = result.success);
            Assert.True(WaitForBackend(() => uploaded));

            Transform listObject = LogbookPage(menu, out GameObject page);
            page.SetActive(true);

            Assert.True(WaitForBackend(() => listObject.GetComponentsInChildren<LogbookListEntry>().Length == 2));
            Assert.Contains(new System.DateTime(2025, 6, 3, 14, 20, 0), listObject.GetComponentsInChildren<LogbookListEntry>().Select(row => row.logbookEntryData.date));
        }
    }
}
