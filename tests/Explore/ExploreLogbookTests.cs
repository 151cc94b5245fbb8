using Echo.Scenario;
using Echo.Shared.Api;
using TMPro;
using UnityEngine;
using Xunit;
using static Echo.Tests.ExploreTestKit;

namespace Echo.Tests
{
    public class ExploreLogbookTests : BackendTestBase
    {
        [Fact]
        public void LogbookListsTheUsersPlaythroughsAndMailsOne()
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
    }
}
