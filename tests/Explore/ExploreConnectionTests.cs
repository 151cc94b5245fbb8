using Echo.Auth;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using Xunit;
using static Echo.Tests.ExploreTestKit;

namespace Echo.Tests
{
    public class ExploreConnectionTests : BackendTestBase
    {
        [Fact]
        public void CloudConnectionNamesThePlayerAfterTheUserAndReportsSuccessAfterItsDelay()
        {
            StartExplore();
            SignIn(EchoExplore.authentication, ANNA_TOKEN);

            var go = new GameObject("[Cloud]");
            go.SetActive(false);
            var cloud = go.AddComponent<ExploreCloudUIManager>();
            Set(cloud, "cloudStatusText", Child<TextMeshProUGUI>("Status", go));
            Set(cloud, "_cloudStatusConnecting", Localized("cloud.connecting", "Connecting"));
            Set(cloud, "_cloudStatusConnected", Localized("cloud.connected", "Connected"));
            int succeeded = 0;
            var onSuccess = new UnityEvent();
            onSuccess.AddListener(() => succeeded++);
            Set(cloud, "onCloudConnectionSuccess", onSuccess);
            go.SetActive(true);
            Assert.Equal("Connecting", Text(cloud, "cloudStatusText"));

            cloud.ConnectToCloudServer();
            Assert.True(EngineLoop.RunUntil(() => Text(cloud, "cloudStatusText") == "Connected", 100));
            Assert.Equal(0, succeeded);
            Assert.Equal("Anna de Vries", PhotonNetwork.NickName);
            EngineLoop.Run(2);
            Assert.Equal(EchoExplore.authentication.currentUser.id, PhotonNetwork.LocalPlayer.CustomProperties["UserId"]);

            Assert.True(EngineLoop.RunUntil(() => succeeded == 1, 100));
        }
    
        [Fact]
        public void TeamSessionStatusShowsTheConnectionStateAndBackLeavesTheSession()
        {
            GameObject app = StartExplore();
            ExploreMenuManager menu = ExploreMenu(app, out ExploreMenuPage[] pages, out Auth0LoginManager login, "[Cloud]", "[Team]");
            var status = pages[1].gameObject.AddComponent<ExploreTeamSessionStatusUI>();
            Set(pages[1].gameObject.AddComponent<ExploreTeamSessionPageDecorator>(), "_statusUI", status);
            FadeableElement window = Fadeable("Status Window", pages[1].gameObject);
            Set(status, "statusWindow", window);
            Set(status, "statusTitle", Child<TextMeshProUGUI>("Title", window.gameObject));
            Set(status, "statusText", Child<TextMeshProUGUI>("Text", window.gameObject));
            Set(status, "statusBar", new GameObject("Bar"));
            Set(status, "statusConnectingText", Localized("team.connecting", "Connecting to your guide"));
            Set(status, "_exploreMenuManager", menu);
            Set(status, "_loginManager", login);
            int left = 0;
            var onLeave = new UnityEvent();
            onLeave.AddListener(() => left++);
            Set(status, "onLeaveSession", onLeave);
            menu.gameObject.SetActive(true);
            EngineLoop.Run(30);

            menu.OpenPageByName("[Team]");
            EngineLoop.Run(30);
            PhotonNetwork.ConnectUsingSettings();
            Assert.True(EngineLoop.RunUntil(() => EchoExplore.CurrentState == ExploreState.WAITING_FOR_CONNECTION_WITH_GUIDE, 50));
            Assert.Equal("Connecting to your guide", Text(status, "statusText"));
            Assert.True(window.IsEnabled);

            menu.PreviousPage();
            Assert.Equal(1, left);
            Assert.True(pages[1].gameObject.activeSelf);
        }
    }
}
