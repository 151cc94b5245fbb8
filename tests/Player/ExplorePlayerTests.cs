using Echo.Example;
using Echo.Networking;
using Echo.Shared.Player;
using Echo.Shared.ThirdParty;
using GARRIREX;
using UnityEngine.AddressableAssets;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static Echo.Tests.Scenario.ScenarioScene;

namespace Echo.Tests.Player
{
    public class ExplorePlayerTests : BackendTestBase
    {
        /// <summary>
        /// Explore started in desktop mode (as with -desktop), in a team session, in the guide's room.
        /// </summary>
        private static DesktopPlayerController StartOnDesktop()
        {
            GameObject root = AppRoots.BuildExplore();
            root.SetActive(true);
            root.transform.Find("VR").gameObject.SetActive(false);
            root.transform.Find("Desktop").gameObject.SetActive(true);
            EngineLoop.Run(5);
            return root.GetComponentInChildren<DesktopPlayerController>();
        }

        private static (DesktopPlayerController controller, PlayerInputControlOptions options) JoinGuideOnDesktop()
        {
            DesktopPlayerController controller = StartOnDesktop();
            EchoExplore.SetSessionType(ExploreSessionType.TEAM);
            LoopbackServer.AddRemoteRoom("EchoRoom_1", new RoomOptions { MaxPlayers = 4, CustomRoomProperties = new Hashtable { ["DatabaseCredentials"] = Shared.Api.EncryptionUtility.EncryptString("{}") } });

            Assert.True(PhotonNetwork.ConnectUsingSettings());
            Assert.True(EngineLoop.RunUntil(() => PhotonNetwork.NetworkClientState == ClientState.JoinedLobby, 20));
            PhotonNetwork.JoinRoom("EchoRoom_1");
            Assert.True(EngineLoop.RunUntil(() => controller.Proxy is PlayerProxyBehaviour, 20));
            var options = (PlayerInputControlOptions)typeof(DesktopPlayerController)
                .GetField("_options", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(controller);
            return (controller, options);
        }

        [Fact]
        public void DesktopPlayerWalksInTheGuidesRoomWithItsProxyUntilTheCursorIsFreed()
        {
            (DesktopPlayerController controller, PlayerInputControlOptions options) = JoinGuideOnDesktop();
            var proxy = (PlayerProxyBehaviour)controller.Proxy;
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

            options.moveAction.action.Press(new Vector2(0f, 1f));
            EngineLoop.Run(10);
            float walked = controller.transform.position.z;
            Assert.True(walked > 0.2f);
            Assert.True(proxy.transform.position.z > 0f);

            UnityEngine.InputSystem.Controls.KeyControl ctrl = System.Linq.Enumerable.First(Keyboard.current.allKeys, k => k.name == "leftCtrl");
            ctrl.SetPressed(true);
            Mouse.current.position.SetValue(new Vector2(200f, 300f));
            EngineLoop.Run(10);
            Assert.True(Cursor.visible);
            Assert.Equal(walked, controller.transform.position.z, 3);

            ctrl.SetPressed(false);
            EngineLoop.Run(10);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Assert.True(controller.transform.position.z > walked);
        }

        [Fact]
        public void PlayerGoesToTheSpawnPointItIsGivenAndIsBroughtBackAfterAFall()
        {
            var spawn = new GameObject("SpawnPoint");
            spawn.transform.position = new Vector3(3f, 0f, 4f);
            PlayerSpawnPoint spawnPoint = spawn.AddComponent<PlayerSpawnPoint>();
            (DesktopPlayerController controller, _) = JoinGuideOnDesktop();

            PUNSession.SetIntValue(PhotonNetwork.LocalPlayer, "PlayerSpawnPointId", spawnPoint.Id, true);
            Assert.True(EngineLoop.RunUntil(() => controller.transform.position == spawn.transform.position, 10));

            controller.transform.position = new Vector3(3f, -60f, 4f);
            EngineLoop.Step();
            Assert.Equal(spawn.transform.position, controller.transform.position);
        }

        [Fact]
        public void LoadedScenarioScenesSetUpTheSnapZonesOfTheirPlatformAndCanTurnPlayerCollisionOff()
        {
            DesktopPlayerController controller = StartOnDesktop();
            var content = new GameObject("ScenarioContent");
            content.SetActive(false);
            content.AddComponent<PlayerCollisionDisabler>();
            (SnapZone exploreZone, Grabbable exploreItem) = AddZone(content, EchoAppType.EXPLORE);
            (SnapZone guideZone, _) = AddZone(content, EchoAppType.GUIDE);
            content.SetActive(true);
            var loadInfo = new ScenarioLoadInfo { model = new Echo.Scenario.ModelData { modelIdentifier = "model-1" } };
            Addressables.RegisterScene(ContentSystem.GetFullCatalogInteractableSceneKey(loadInfo));
            Addressables.RegisterScene(ContentSystem.GetFullCatalogModelSceneKey(loadInfo));

            EchoExplore.LoadScenarioForOrganization(loadInfo);
            Assert.True(EngineLoop.RunUntil(() => EchoExplore.CurrentState == ExploreState.LOADED_SCENARIO, 20));

            Assert.True(exploreZone.enabled);
            Assert.Same(exploreItem, exploreZone.HeldItem);
            Assert.False(guideZone.enabled);
            Assert.Null(guideZone.HeldItem);
            Assert.False(controller.GetComponent<CharacterController>().enabled);
        }

        private static (SnapZone zone, Grabbable item) AddZone(GameObject content, EchoAppType platform)
        {
            var zoneObject = new GameObject(platform + "Zone");
            zoneObject.transform.SetParent(content.transform);
            SnapZone zone = zoneObject.AddComponent<SnapZone>();
            zone.enabled = false;
            Grabbable item = new GameObject(platform + "Item").AddComponent<Grabbable>();
            var setup = zoneObject.AddComponent<EnableSnapZoneOnPlatform>();
            Set(setup, "_platform", platform);
            Set(setup, "_startingItem", new Optional<Grabbable>(item));
            return (zone, item);
        }

        [Fact]
        public void VRPlayerSpawnsItsProxyInTheGuidesRoomAboveTheSpawnPointAndTheProxyFollowsItsHead()
        {
            GameObject root = AppRoots.BuildExplore();
            root.SetActive(true);
            EngineLoop.Run(5);
            var controller = root.GetComponentInChildren<VRPlayerController>();
            EchoExplore.SetSessionType(ExploreSessionType.TEAM);
            LoopbackServer.AddRemoteRoom("EchoRoom_1", new RoomOptions
            {
                MaxPlayers = 4, CustomRoomProperties = new Hashtable { ["DatabaseCredentials"] = Shared.Api.EncryptionUtility.EncryptString("{}") }
            });

            Assert.True(PhotonNetwork.ConnectUsingSettings());
            Assert.True(EngineLoop.RunUntil(() => PhotonNetwork.NetworkClientState == ClientState.JoinedLobby, 20));
            PhotonNetwork.JoinRoom("EchoRoom_1");
            Assert.True(EngineLoop.RunUntil(() => controller.Proxy is PlayerProxyBehaviour, 20));

            Assert.Equal(new Vector3(0f, VRPlayerController.REQUIRED_VERTICAL_OFFSET, 0f), controller.transform.position);
            controller.PlayerCamera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            EngineLoop.Step();
            Assert.Equal(controller.PlayerCamera.transform.position, ((PlayerProxyBehaviour)controller.Proxy).Head.position);
        }
    }
}
