using Echo.Example;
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
            AppRoots.BuildExplore().SetActive(true);
            EngineLoop.Run(5);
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
    }
}
