using Echo.Auth;
using Echo.Networking;
using Echo.Shared.Api;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using Xunit;
using static Echo.Tests.ExploreTestKit;

namespace Echo.Tests
{
    public class ExploreConnectionTests : BackendTestBase
    {
        private int _cloudSuccesses, _cloudFailures;

        [Fact]
        public void CloudConnectionNamesThePlayerAfterTheUserAndReportsSuccessAfterItsDelay()
        {
            var cloud = CloudUI();
            Assert.Equal("Connecting", Text(cloud, "cloudStatusText"));

            cloud.ConnectToCloudServer();
            Assert.True(EngineLoop.RunUntil(() => Text(cloud, "cloudStatusText") == "Connected", 100));
            Assert.Equal(0, _cloudSuccesses);
            Assert.Equal("Anna de Vries", PhotonNetwork.NickName);
            EngineLoop.Run(2);
            Assert.Equal(EchoExplore.authentication.currentUser.id, PhotonNetwork.LocalPlayer.CustomProperties["UserId"]);

            Assert.True(EngineLoop.RunUntil(() => _cloudSuccesses == 1, 100));
        }

        [Fact]
        public void ACloudConnectionThatDropsBeforeTheLobbyShowsTheErrorAndReportsTheFailure()
        {
            var cloud = CloudUI();

            cloud.ConnectToCloudServer();
            PhotonNetwork.Disconnect();
            Assert.True(EngineLoop.RunUntil(() => Text(cloud, "cloudStatusText") == "No connection", 100));
            Assert.True(EngineLoop.RunUntil(() => _cloudFailures == 1, 100));
            Assert.Equal(0, _cloudSuccesses);
        }

        /// <summary>Explore with Anna signed in, and the cloud screen enabled, counting its success and failure events.</summary>
        private ExploreCloudUIManager CloudUI()
        {
            StartExplore();
            SignIn(EchoExplore.authentication, ANNA_TOKEN);

            var go = new GameObject("[Cloud]");
            go.SetActive(false);
            var cloud = go.AddComponent<ExploreCloudUIManager>();
            Set(cloud, "cloudStatusText", Child<TextMeshProUGUI>("Status", go));
            Set(cloud, "_cloudStatusConnecting", Localized("cloud.connecting", "Connecting"));
            Set(cloud, "_cloudStatusConnected", Localized("cloud.connected", "Connected"));
            Set(cloud, "_cloudStatusError", Localized("cloud.error", "No connection"));
            var onSuccess = new UnityEvent();
            onSuccess.AddListener(() => _cloudSuccesses++);
            Set(cloud, "onCloudConnectionSuccess", onSuccess);
            var onFail = new UnityEvent();
            onFail.AddListener(() => _cloudFailures++);
            Set(cloud, "onCloudConnectionFail", onFail);
            go.SetActive(true);
            return cloud;
        }
    
        [Fact]
        public void TheExploreJoinsTheGuidesOfflineSessionByItsId()
        {
            StartExplore();
            SignIn(EchoExplore.authentication, ANNA_TOKEN);
            EchoExplore.authentication.LoginSuccess(); // as the login manager reports the sign-in: a registered user's session
            UserInOrganization user = EchoExplore.authentication.currentUser;

            // The guide's room, as the Guide creates it for its session.
            var guide = new LoadBalancingClient();
            guide.ConnectToMasterServer();
            Assert.True(EngineLoop.RunUntil(() => guide.IsConnectedAndReady, 10));
            guide.CreateRoom("EchoRoom_127000000001", new RoomOptions
            {
                MaxPlayers = 4,
                CustomRoomProperties = new Hashtable
                {
                    ["SessionId"] = EncryptionUtility.EncryptString("127000000001"),
                    ["AppVersion"] = EncryptionUtility.EncryptString(Application.version),
                    ["ScenarioIsStarted"] = false,
                    ["VoiceChatReady"] = true,
                    ["FileContentInfo"] = new FileContentInfo(user).ToJson(true),
                    ["OrganisationColor"] = EncryptionUtility.EncryptString("1E88E5"),
                    ["Language"] = EncryptionUtility.EncryptString(user.language),
                    ["DatabaseCredentials"] = new DatabaseConnectionParameters(user).ToJson(true)
                },
                CustomRoomPropertiesForLobby = new[] { "SessionId", "AppVersion", "ScenarioIsStarted", "VoiceChatReady", "FileContentInfo", "OrganisationColor", "Language" }
            });
            Assert.True(EngineLoop.RunUntil(() => guide.CurrentRoom != null, 10));

            ConnectToGuideResult? result = null;
            EchoExplore.multiplayer.GuideConnectionStatusChanged += status => result = status;
            EchoExplore.multiplayer.ConnectToOfflineServerUsingSessionId("127000000001");
            Assert.True(EngineLoop.RunUntil(() => result.HasValue, 200));
            Assert.Equal(ConnectToGuideResult.SUCCESS, result);
            Assert.True(EngineLoop.RunUntil(() => PhotonNetwork.InRoom, 20));
            Assert.Equal(("EchoRoom_127000000001", "127000000001"), (PhotonNetwork.CurrentRoom.Name, EchoExplore.multiplayer.SessionId));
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
