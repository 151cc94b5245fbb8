using Echo.Example;
using Echo.Networking;
using Echo.Scenario;
using Echo.Scenario.InputProviders;
using Echo.Shared.ThirdParty.VRIF;
using Newtonsoft.Json.Linq;
using Echo.Shared.Player;
using Echo.Shared.ThirdParty;
using BNG;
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

        private static void LoadScenarioScenes()
        {
            var loadInfo = new ScenarioLoadInfo { model = new Echo.Scenario.ModelData { modelIdentifier = "model-1" } };
            Addressables.RegisterScene(ContentSystem.GetFullCatalogInteractableSceneKey(loadInfo));
            Addressables.RegisterScene(ContentSystem.GetFullCatalogModelSceneKey(loadInfo));
            EchoExplore.LoadScenarioForOrganization(loadInfo);
            Assert.True(EngineLoop.RunUntil(() => EchoExplore.CurrentState == ExploreState.LOADED_SCENARIO, 20));
        }

        private static GameObject MenuButton(GameObject menu, string name, float y)
        {
            var button = new GameObject(name);
            button.transform.SetParent(menu.transform);
            button.AddComponent<RectTransform>().localPosition = new Vector3(0f, y, 0f);
            button.AddComponent<UnityEngine.UI.Button>();
            return button;
        }

        /// <summary>The navigation parameter's elements (its private Element structs): each title with its object.</summary>
        private static System.Array MenuElements(params (string title, GameObject gameObject)[] elements)
        {
            System.Type type = typeof(ParameterElementNavigation).GetNestedType("Element", System.Reflection.BindingFlags.NonPublic);
            var array = System.Array.CreateInstance(type, elements.Length);
            for (int i = 0; i < elements.Length; i++)
            {
                object element = System.Activator.CreateInstance(type);
                type.GetField("title").SetValue(element, elements[i].title);
                type.GetField("gameObject").SetValue(element, elements[i].gameObject);
                array.SetValue(element, i);
            }

            return array;
        }

        [Fact]
        public void ThePlayerWalksInThePlayedScenarioAndAPauseAndContinueKeepTheMenusPageAndTheKnobsFirstTurnCounts()
        {
            DesktopPlayerController controller = StartOnDesktop();
            EchoExplore.SetSessionType(ExploreSessionType.INDIVIDUAL);
            UnityEngine.SceneManagement.SceneManager.SetActiveScene(controller.gameObject.scene); // the scenario's objects outlast the lobby
            new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
            var scene = new Echo.Tests.Scenario.ScenarioScene(EchoExplore.scenarioPlaying);
            var menuFields = new JObject { ["defaultValue"] = "Home", ["dataType"] = (int)ParameterDataType.STRING, ["generatesUserValues"] = true };
            var menu = scene.AddInteractable<ParameterElementNavigation>("Menu", "Page", menuFields, "Home", "Home");
            GameObject home = MenuButton(menu.gameObject, "Home", 0f), settings = MenuButton(menu.gameObject, "Settings", -100f);
            var navigation = menu.gameObject.AddComponent<UIElementNavigation>();
            Set(navigation, "_firstSelectedGameObject", home);
            Set(menu, "_inputProvider", navigation);
            Set(menu, "_elements", MenuElements(("Home", home), ("Settings", settings)));
            var knobFields = new JObject { ["defaultValue"] = 0f, ["minValue"] = 0f, ["maxValue"] = 4f, ["dataType"] = (int)ParameterDataType.FLOAT, ["generatesUserValues"] = true };
            var knob = scene.AddInteractable<ParameterPhysicalRotaryKnob>("Dialysis Unit", "Flow", knobFields, 0f, 0f);
            knob.Instance.maxValue = 4f;
            HingeJoint joint = knob.gameObject.AddComponent<HingeJoint>();
            joint.useLimits = true;
            joint.limits = new JointLimits { min = -90f, max = 90f };
            HingeHelper hinge = knob.gameObject.AddComponent<HingeHelper>();
            hinge.SnapToDegrees = true;
            hinge.SnapDegrees = 45f;
            var turn = knob.gameObject.AddComponent<VRIFRotaryKnobInputProvider>();
            Set(turn, "_hingeHelper", hinge);
            Set(knob, "_rotaryKnob", turn);
            scene.root.SetActive(true);
            EngineLoop.Step();

            LoadScenarioScenes();
            scene.Load();
            EchoExplore.scenarioPlaying.StartScenario();
            EngineLoop.Run(5);
            InputAction move = ExploreTestKit.Get<PlayerInputControlOptions>(controller, "_options").moveAction.action;
            move.Press(new Vector2(0f, 1f));
            EngineLoop.Run(10);
            move.Release();
            Assert.True(controller.transform.position.z > 0.2f);
            hinge.OnSnapChange(-45f);
            ExploreTestKit.Get<InputAction>(navigation, "_navigateDownKey").Press();
            Assert.Equal(1f, knob.Instance.currentValue);
            Assert.Equal("Settings", menu.Instance.currentValue);

            EchoExplore.scenarioPlaying.PauseScenario();
            Assert.False(controller.GetComponent<DesktopPlayerInteractionDriver>().Enabled);
            EchoExplore.scenarioPlaying.ContinueScenario();
            EngineLoop.Run(10);

            Assert.Equal("Settings", menu.Instance.currentValue);
            Assert.True(controller.GetComponent<DesktopPlayerInteractionDriver>().Enabled);
        }

        [Fact]
        public void TheStartedDesktopPlayerPointsAtAnInteractable()
        {
            DesktopPlayerController controller = StartOnDesktop();
            var scene = new Echo.Tests.Scenario.ScenarioScene();
            DesktopHandleInteractionProvider lever = DesktopInteractionTests.AddLever(scene, out Collider grip);
            scene.Load();

            Physics.SetRaycastHit(grip, controller.PlayerCamera.transform.position + Vector3.forward, Vector3.back);
            EngineLoop.Run(3);

            Assert.True(lever.Selected);
        }

        [Fact]
        public void WalkingToTheRightCameraNodeMovesThePlayerThereAndRemapsTheHyperHandlesFPDButtons()
        {
            DesktopPlayerController controller = StartOnDesktop();
            var scene = new Echo.Tests.Scenario.ScenarioScene();
            var fields = new JObject { ["defaultValue"] = false, ["dataType"] = (int)ParameterDataType.BOOLEAN, ["generatesUserValues"] = true };
            var ceilingTravel = scene.AddInteractable<ParameterDeviceToggleButton>("Ceiling Travel", "Selected", fields, true, true);
            var nodes = new ScenarioWalkNode[4];
            for (int i = 0; i < nodes.Length; i++)
            {
                nodes[i] = new GameObject($"Camera Node {i}").AddComponent<ScenarioWalkNode>();
                nodes[i].transform.position = new Vector3(i, 0f, 2f);
            }

            var hyperHandle = new GameObject("HyperHandle");
            hyperHandle.SetActive(false);
            var buttons = new[] { hyperHandle.AddComponent<Shared.ThirdParty.Canon.HyperHandleFPDUpDownButton>(), hyperHandle.AddComponent<Shared.ThirdParty.Canon.HyperHandleFPDUpDownButton>() };
            foreach (var button in buttons)
            {
                Set(button, "_others", buttons);
                Set(button, "_ceilingTravel", ceilingTravel);
                Set(button, "_cameraLeft", nodes[0]);
                Set(button, "_cameraRear", nodes[1]);
                Set(button, "_cameraTop", nodes[2]);
                Set(button, "_cameraRight", nodes[3]);
            }

            hyperHandle.SetActive(true);
            scene.Load();

            nodes[3].Walk();
            ExploreTestKit.Get<InputAction>(buttons[0], "_inputAction").Press();

            Assert.Equal(nodes[3].transform.position, controller.transform.position);
            Assert.Equal(ButtonState.Held, buttons[1].CurrentState);
            Assert.NotEqual(ButtonState.Held, buttons[0].CurrentState);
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
