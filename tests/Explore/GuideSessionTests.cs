using System.Collections.Generic;
using System.Linq;
using Echo.AI;
using Echo.Example;
using Echo.Networking;
using Echo.Scenario;
using Echo.Scenario.Extension;
using Echo.Shared.ThirdParty;
using Echo.Shared.Player;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.UI;
using Xunit;
using Grabbable = BNG.Grabbable;
using SnapZone = BNG.SnapZone;
using static Echo.Tests.ExploreTestKit;

namespace Echo.Tests
{
    /// <summary>
    /// The guide's session on the running Guide app, signed in with its content loaded and its room created (one simulated participant).
    /// </summary>
    public class GuideSessionTests : BackendTestBase
    {
        private int _loaded;

        private static void Run(ContentLoadOperation operation)
        {
            bool finished = false;
            string failure = null;
            operation.Finished += () => finished = true;
            operation.Failed += reason => failure = reason;
            operation.Start();
            Assert.True(WaitForBackend(() => finished || failure != null), "the operation neither finished nor failed");
            Assert.Null(failure);
        }

        public GuideSessionTests()
        {
            DropHandlersOfDestroyedObjects(typeof(EchoGuide));
            GameObject app = AppRoots.BuildGuide();
            Set(app.GetComponent<GuideMultiplayerSystem>(), "_fakePlayerCount", 1);
            app.SetActive(true);
            EngineLoop.Run(5);
            SignIn(EchoGuide.authentication, ANNA_TOKEN);
            UserInOrganization user = EchoGuide.authentication.currentUser;
            Run(EchoGuide.content.DownloadOrganisationData(user));
            Run(EchoGuide.content.DownloadAddressableContent(user));
            Run(EchoGuide.content.LoadAddressableContent(user));
            Assert.True(EngineLoop.RunUntil(() => Photon.Pun.PhotonNetwork.InRoom, 100));
        }

        /// <summary>
        /// The scenario page's load buttons for "Monitor alarm", selected, with its scenes registered.
        /// </summary>
        private (GuideScenarioLoadUI load, GuideMenuManager menu, GuideScenarioInfoHolder info, Button single) BuildScenarioLoadUI()
        {
            ScenarioData selected = EchoGuide.scenario.GetLoadedScenarios().First(s => s.scenarioContent.meta.title == "Monitor alarm");
            EchoGuide.scenario.SetSelectedScenario(selected);
            var loadInfo = new ScenarioLoadInfo { model = EchoGuide.models.GetLoadedModelByIdentifier(selected.modelIdentifier) };
            Addressables.RegisterScene(ContentSystem.GetFullCatalogInteractableSceneKey(loadInfo));
            Addressables.RegisterScene(ContentSystem.GetFullCatalogModelSceneKey(loadInfo));

            var menuObject = new GameObject("Menu");
            menuObject.SetActive(false);
            var menu = menuObject.AddComponent<GuideMenuManager>();
            menu.defaultPopup = BuildPopup<Popup>(new GameObject("Popup"));
            GuideScenarioInfoHolder info = GuideInfoHolder(out _, out _);
            info.gameObject.SetActive(true);
            info.SetInfo(new ScenarioEntry { data = selected, modelName = "Hospital ward" });
            var uiManager = new GameObject("Scenarios").AddComponent<GuideScenarioUIManager>();

            var loadObject = new GameObject("Load");
            loadObject.SetActive(false);
            var load = loadObject.AddComponent<GuideScenarioLoadUI>();
            var single = Child<Button>("Single", loadObject);
            var multi = Child<Button>("Multi", loadObject);
            var loadScene = Child<Button>("Load Scene", loadObject);
            Set(load, "_loadSingleplayerButton", single);
            Set(load, "_loadMultiplayerButton", multi);
            Set(load, "_loadSceneButton", loadScene);
            Set(load, "_loadSceneIndicator", new GameObject("Indicator"));
            Set(load, "_loadSceneButtonText", Child<TextMeshProUGUI>("Load Text", loadObject));
            Set(load, "_infoHolder", info);
            Set(load, "_uiManager", uiManager);
            Set(load, "_menuManager", menu);
            Set(load, "_scenarioLoadingPopupSingleplayer", Localized("guide.single", "Start for each participant alone?"));
            Set(load, "_lobbyLoadingButtonLoading", Localized("guide.lobby", "Returning to the lobby"));
            var onLoaded = new UnityEvent();
            onLoaded.AddListener(() => _loaded++);
            Set(load, "_onLoadingComplete", onLoaded);
            loadObject.SetActive(true);
            return (load, menu, info, single);
        }

        [Fact]
        public void GuideStartsAScenarioAfterConfirmingAndLoadsItsScenesBehindTheLoadingScreen()
        {
            (GuideScenarioLoadUI load, GuideMenuManager menu, GuideScenarioInfoHolder info, Button single) = BuildScenarioLoadUI();
            load.LoadSinglePlayerScenario();
            Assert.True(menu.defaultPopup.IsOpened);
            Assert.True(Get<GameObject>(menu.defaultPopup, "cancelButton").activeSelf);
            Assert.False(single.interactable);
            menu.defaultPopup.Cancel();
            Assert.True(single.interactable);

            load.LoadSinglePlayerScenario();
            menu.defaultPopup.Confirm();
            Assert.True(Get<GuideScenarioUIManager>(load, "_uiManager").hasSelectedScenario);
            Assert.Equal(ScenarioPlayMode.INDIVIDUAL, EchoGuide.scenarioPlaying.CurrentPlayMode);
            Assert.Equal("Monitor alarm", EchoGuide.multiplayer.SharedScenarioLoadInfo.scenarioTitle);
            Assert.False(info.backButton.interactable);

            Assert.True(EngineLoop.RunUntil(() => _loaded == 1, 500));
            Assert.True(EchoGuide.HasLoadedScenarioScenes);
            Assert.True(info.backButton.interactable);
            Assert.False(Get<FadeableElement>(EchoGuide.spectating, "_loadingScreen").IsEnabled);

            load.DisplayLobbyLoadingFeedback();
            Assert.False(info.backButton.interactable);
            Assert.False(single.gameObject.activeSelf);
            Assert.Equal("Returning to the lobby", Text(load, "_loadSceneButtonText"));
        }

        /// <summary>
        /// A second loopback client in the guide's room as an Explore: it answers the preparation and the scene load as
        /// the Explore app does, and with <paramref name="answersSynchronization"/> also the synchronizer's arrival and the
        /// initialization; with <paramref name="proxy"/> it creates its player proxy.
        /// </summary>
        private sealed class Explore
        {
            public readonly LoadBalancingClient client = new LoadBalancingClient();
            public readonly List<byte> received = new List<byte>();

            public Explore(bool answersSynchronization, bool proxy)
            {
                client.EventReceived += data =>
                {
                    received.Add(data.Code);
                    switch ((MultiplayerEvent)data.Code)
                    {
                        case MultiplayerEvent.PREPARE_SCENARIO:
                            Answer(MultiplayerEvent.EXPLORE_COMPLETED_SCENARIO_PREPARATION_PROCESS);
                            break;
                        case MultiplayerEvent.START_SCENARIO_SCENE_LOAD:
                            Answer(MultiplayerEvent.EXPLORE_LOADED_SCENARIO);
                            break;
                        case MultiplayerEvent.GUIDE_INITIALIZED_SCENARIO_SCENE when answersSynchronization:
                            Answer(MultiplayerEvent.EXPLORE_INITIALIZED_SCENARIO_SCENE);
                            break;
                        case (MultiplayerEvent)PhotonNetwork.INSTANTIATION_EVENT when answersSynchronization && (string)((object[])data.CustomData)[0] == "ScenarioSynchronizer":
                            Answer(MultiplayerEvent.CLIENT_SYNCHRONIZATION_READY);
                            break;
                    }
                };
                client.ConnectToMasterServer();
                Assert.True(EngineLoop.RunUntil(() => client.IsConnectedAndReady, 10));
                client.JoinRoom(PhotonNetwork.CurrentRoom.Name);
                Assert.True(EngineLoop.RunUntil(() => EchoGuide.multiplayer.HasExploresInLobby && client.CurrentRoom != null, 10));
                if (proxy)
                {
                    int viewId = client.LocalPlayer.ActorNumber * PhotonNetwork.MAX_VIEW_IDS + 1;
                    object content = PhotonNetwork.InstantiationContent("PlayerProxy", Vector3.zero, Quaternion.identity, 0, null, new[] { viewId });
                    client.RaiseEvent(PhotonNetwork.INSTANTIATION_EVENT, content, new RaiseEventOptions { CachingOption = EventCaching.AddToRoomCache }, SendOptions.SendReliable);
                    Assert.True(EngineLoop.RunUntil(() => PhotonView.Find(viewId) != null, 10));
                }
            }

            public int ActorNumber => client.LocalPlayer.ActorNumber;

            public void Answer(MultiplayerEvent answer)
            {
                client.RaiseEvent((byte)answer, null, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
            }
        }

        [Fact]
        public void AGroupScenarioInitializesOnceTheExploreIsReadyAndFinishesLoadingOnceItIsInitialized()
        {
            (GuideScenarioLoadUI load, GuideMenuManager menu, _, _) = BuildScenarioLoadUI();
            var explore = new Explore(false, false);
            Assert.Equal(1, EchoGuide.multiplayer.ExploresConnected);

            load.LoadMultiplayerScenario();
            menu.defaultPopup.Confirm();
            Assert.True(EngineLoop.RunUntil(() => explore.received.Contains(PhotonNetwork.INSTANTIATION_EVENT), 500));
            EngineLoop.Run(20);
            Assert.False(EchoGuide.scenarioPlaying.Initialized);

            explore.Answer(MultiplayerEvent.CLIENT_SYNCHRONIZATION_READY);
            Assert.True(EngineLoop.RunUntil(() => explore.received.Contains((byte)MultiplayerEvent.GUIDE_INITIALIZED_SCENARIO_SCENE), 20));
            Assert.True(EchoGuide.scenarioPlaying.Initialized);
            Assert.Equal(ScenarioPlayMode.GROUP, EchoGuide.scenarioPlaying.CurrentLoadContext.playMode);
            Assert.Equal(1, EchoGuide.scenarioPlaying.CurrentLoadContext.playerCount);
            EngineLoop.Run(20);
            Assert.Equal(0, _loaded);

            explore.Answer(MultiplayerEvent.EXPLORE_INITIALIZED_SCENARIO_SCENE);
            Assert.True(EngineLoop.RunUntil(() => _loaded == 1, 100));
        }

        [Fact]
        public void AnExploresPlayerProxyIsSetUpAndListed()
        {
            var explore = new Explore(false, true);
            var proxy = PhotonView.Find(explore.ActorNumber * PhotonNetwork.MAX_VIEW_IDS + 1).GetComponent<PlayerProxyBehaviour>();
            Assert.True(proxy.Rendered);
            Assert.Equal("Player", proxy.tag);

            EchoGuide.players.SetTransparencyForAllExceptPlayer(1);
            Assert.True(proxy.Transparent);
        }

        [Fact]
        public void TheGuideFollowsTheExploreOfTheClickedViewWhoseInstanceItLinksInIndividualPlay()
        {
            (GuideScenarioLoadUI load, GuideMenuManager menu, _, _) = BuildScenarioLoadUI();
            var first = new Explore(true, true);
            var second = new Explore(true, true);
            Assert.True(EngineLoop.RunUntil(() => EchoGuide.spectating.GetSpectatorClient(second.ActorNumber) != null, 10));
            load.LoadSinglePlayerScenario();
            menu.defaultPopup.Confirm();
            Assert.True(EngineLoop.RunUntil(() => _loaded == 1, 500));
            Assert.Equal(0, EchoGuide.scenarioPlaying.CurrentlyLinkedScenarioInstanceIndex);

            EchoGuide.spectating.FocusView(EchoGuide.spectating.GetSpectatorClient(second.ActorNumber).ViewIndex);

            Assert.Equal(second.ActorNumber, EchoGuide.spectating.FocusedClientNr);
            Assert.Equal(1, EchoGuide.scenarioPlaying.CurrentlyLinkedScenarioInstanceIndex);
            Assert.True(PlayerProxyRegistry.Find(first.ActorNumber) is PlayerProxyBehaviour { Transparent: true });
            Assert.True(PlayerProxyRegistry.Find(second.ActorNumber) is PlayerProxyBehaviour { Transparent: false });
        }

        [Fact]
        public void OnceTheScenarioScenesReplaceTheLobbyTheGuideStillHasTheTraineesProxyAndViewAndFocusesItOnAClick()
        {
            (GuideScenarioLoadUI load, GuideMenuManager menu, _, _) = BuildScenarioLoadUI();
            EchoGuide.LoadLobbyScene(null);
            Assert.True(EngineLoop.RunUntil(() => EchoGuide.HasLoadedLobbyScene, 200));
            var explore = new Explore(true, true);
            Assert.True(EngineLoop.RunUntil(() => EchoGuide.spectating.GetSpectatorClient(explore.ActorNumber) != null, 10));
            load.LoadMultiplayerScenario();
            menu.defaultPopup.Confirm();
            Assert.True(EngineLoop.RunUntil(() => _loaded == 1, 500));
            Assert.False(EchoGuide.HasLoadedLobbyScene);

            Assert.NotNull(PlayerProxyRegistry.Find(explore.ActorNumber));
            EchoGuide.spectating.FocusView(EchoGuide.spectating.GetSpectatorClient(explore.ActorNumber).ViewIndex);
            Assert.Equal(explore.ActorNumber, EchoGuide.spectating.FocusedClientNr);
        }

        [Fact]
        public void ATraineesSnapIsShownInTheGuidesSnapZone()
        {
            (GuideScenarioLoadUI load, GuideMenuManager menu, _, _) = BuildScenarioLoadUI();
            var tray = new GameObject("Tray") { tag = InteractableComponent.TAG_NAME };
            tray.SetActive(false);
            var zone = Child<SnapZone>("Zone", tray);
            var zoneProvider = zone.gameObject.AddComponent<VRIFSnapZoneSynchronizationProvider>();
            var cup = Child<Grabbable>("Cup", tray);
            var cupProvider = cup.gameObject.AddComponent<TransformSynchronizationProvider>();
            Set(tray.AddComponent<NetworkExtension>(), "_synchronizationProviders", new NetworkSynchronizationProvider[] { zoneProvider, cupProvider });
            var interactable = tray.AddComponent<InteractableComponent>();
            Set(interactable, "_useNetworkExtension", true);
            Set(interactable.Instance, "_interactableIdentifier", System.Guid.NewGuid().ToString("N"));
            tray.SetActive(true);
            var explore = new Explore(true, false);
            load.LoadMultiplayerScenario();
            menu.defaultPopup.Confirm();
            Assert.True(EngineLoop.RunUntil(() => _loaded == 1, 500));

            var snap = new object[] { NetworkExtensionUpdate.SNAP_ZONE_SNAP, zoneProvider.Identifier, cupProvider.Identifier };
            explore.client.RaiseEvent((byte)MultiplayerEvent.PARAMETER_NETWORK_EXTENSION_UPDATE, snap, RaiseEventOptions.Default, SendOptions.SendReliable);
            Assert.True(EngineLoop.RunUntil(() => zone.HeldItem == cup, 10));
        }

        [Fact]
        public void AnAICharacterInTheGuidesRoomKeepsTheConversationOfAnExploreWhoIsTalkingToIt()
        {
            var explore = new Explore(false, false);
            var characterObject = new GameObject("Nurse");
            characterObject.SetActive(false);
            var view = characterObject.AddComponent<PhotonView>();
            view.ViewID = explore.ActorNumber * PhotonNetwork.MAX_VIEW_IDS + 2;
            view.OwnershipTransfer = OwnershipOption.Takeover;
            var character = characterObject.AddComponent<AIMultiplayerCharacterComponent>();
            characterObject.SetActive(true);
            explore.client.LocalPlayer.SetCustomProperties(new Hashtable { [AIMultiplayerCharacterComponent.IS_CONVERSING_WITH_AI_PROPERTY] = true });
            EngineLoop.Run(2);

            character.StartConversation(null);
            EngineLoop.Run(2);
            Assert.Equal(explore.ActorNumber, view.OwnerActorNr);

            explore.client.LocalPlayer.SetCustomProperties(new Hashtable { [AIMultiplayerCharacterComponent.IS_CONVERSING_WITH_AI_PROPERTY] = false });
            EngineLoop.Run(2);
            character.StartConversation(null);
            EngineLoop.Run(2);
            Assert.Equal(1, view.OwnerActorNr);
        }

        [Fact]
        public void ClickingTheOverwatchViewPointsAtWhatTheCameraSeesOncePerInterval()
        {
            EchoGuide.LoadLobbyScene(null);
            Assert.True(EngineLoop.RunUntil(() => EchoGuide.HasLoadedLobbyScene, 200));
            var driverObject = new GameObject("Pointer Driver");
            driverObject.SetActive(false);
            var driver = driverObject.AddComponent<ScenarioPointerDriver>();
            var camera = Child<Camera>("Overwatch Camera");
            var viewPort = (RectTransform)Child<Image>("Overwatch View").transform;
            viewPort.position = new Vector3(200f, 150f, 0f);
            viewPort.sizeDelta = new Vector2(400f, 300f);
            Set(driver, "_networkPlayer", EchoGuide.scenarioNetwork);
            Set(driver, "_spectatorSystem", EchoGuide.spectating);
            Set(driver, "_overwatchCamera", camera);
            Set(driver, "_overwatchViewPort", viewPort);
            Set(driver, "_layerMask", (LayerMask)(-1));
            driverObject.SetActive(true);
            var target = Child<SphereCollider>("Bed");
            Physics.SetRaycastHit(target, new Vector3(1f, 0f, 4f), Vector3.up);
            UnityEngine.InputSystem.Mouse.current.position.SetValue(new Vector2(250f, 160f));

            driver.OnViewModeToggled(true);
            driver.OnViewPortClicked();
            EngineLoop.Run(2);

            Assert.True(PUNSession.TryGetGuideProperty("ScenarioPointerPosition", out string pointer));
            ScenarioPointerEventData data = ScenarioPointerEventData.Deserialize(pointer);
            Assert.True(data.enable);
            Assert.Equal(new Vector3(1f, 0f, 4f), data.position);
            Assert.Equal(Vector3.up, data.normal);

            Physics.SetRaycastHit(target, new Vector3(2f, 0f, 2f), Vector3.up);
            driver.OnViewPortClicked();
            EngineLoop.Run(2);
            Assert.True(PUNSession.TryGetGuideProperty("ScenarioPointerPosition", out string unchanged));
            Assert.Equal(pointer, unchanged);
        }
    }
}
