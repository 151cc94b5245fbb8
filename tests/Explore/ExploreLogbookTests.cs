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
            var page = new GameObject("[Logbook]");
            page.SetActive(false);
            var logbook = page.AddComponent<ExploreLogbookUIManager>();
            var listObject = new GameObject("List");
            listObject.transform.SetParent(page.transform);
            Set(logbook, "_tileList", LogbookTileList(listObject, 3));
            Set(logbook, "_manager", menu);
            Set(logbook, "_emailSendFeedbackTitle", Localized("logbook.mail.title", "Sent"));
            Set(logbook, "_emailSendFeedbackText", Localized("logbook.mail.text", "The session is in your mailbox"));
            page.SetActive(true);

            Assert.Equal("No sessions yet", listObject.transform.GetChild(0).GetComponent<TMP_Text>().text);
            Assert.True(WaitForBackend(() => listObject.transform.GetChild(0).GetComponent<LogbookListEntry>() != null));
            EngineLoop.Run(1);
            Assert.Equal(3, listObject.transform.childCount);
            var row = listObject.transform.GetChild(0).GetComponent<LogbookListEntry>();
            Assert.Equal("Monitor alarm", Text(row, "_logbookEntryScenario"));
            Assert.Equal("00:12:34", Text(row, "_logbookEntryDuration"));

            row.MailSessionData();
            Assert.True(WaitForBackend(() => menu.defaultPopup.IsOpened));
            Assert.True(EngineLoop.RunUntil(() => Text(menu.defaultPopup, "popupText") == "The session is in your mailbox", 50));
            Assert.False(Get<GameObject>(menu.defaultPopup, "cancelButton").activeSelf);
        }
    }
}
