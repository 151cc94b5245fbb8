using System.Collections.Generic;
using System.Linq;
using System.Text;
using Echo.AI;
using Echo.Networking;
using Echo.Scenario;
using Echo.Scenario.InputProviders;
using Echo.Shared;
using Echo.Shared.Api;
using Echo.Tests.Scenario;
using ExitGames.Client.Photon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using Photon.Realtime;
using Echo.Scenario.Extension;
using Echo.Shared.ThirdParty.VRIF;
using Grabbable = BNG.Grabbable;
using Grabber = BNG.Grabber;
using HandController = BNG.HandController;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using static Echo.Tests.ExploreTestKit;

namespace Echo.Tests
{
    /// <summary>
    /// The Explore app in a team session: a second loopback client in the room is the guide.
    /// </summary>
    public class TeamSessionTests : BackendTestBase
    {
        private readonly LoadBalancingClient _guide = new LoadBalancingClient();
        private readonly List<EventData> _received = new List<EventData>();
        private ParameterScaleTransform _bed;
        private ParameterUIButton _call;
        private Button _button;
        private ParameterDeviceButton _pedal;

        public TeamSessionTests()
        {
            StartExplore();
            SignIn(EchoExplore.authentication, ANNA_TOKEN);
            UserInOrganization user = EchoExplore.authentication.currentUser;
            bool models = false, interactables = false;
            EchoExplore.models.DownloadModels(user, callback: r => models = r.success);
            EchoExplore.interactables.DownloadInteractables(user, callback: r => interactables = r.success);
            Assert.True(WaitForBackend(() => models && interactables));
            EchoExplore.SetSessionType(ExploreSessionType.TEAM);

            _guide.EventReceived += _received.Add;
            _guide.ConnectToMasterServer();
            Assert.True(EngineLoop.RunUntil(() => _guide.IsConnectedAndReady, 10));
            _guide.CreateRoom("EchoRoom_1", new RoomOptions { CustomRoomProperties = new Hashtable { ["DatabaseCredentials"] = Shared.Api.EncryptionUtility.EncryptString("{}") } });
            Assert.True(EngineLoop.RunUntil(() => _guide.CurrentRoom != null, 10));

            PhotonNetwork.ConnectUsingSettings();
            Assert.True(EngineLoop.RunUntil(() => PhotonNetwork.NetworkClientState == ClientState.JoinedLobby, 20));
            PhotonNetwork.JoinRoom("EchoRoom_1");
            Assert.True(EngineLoop.RunUntil(() => EchoExplore.CurrentState == ExploreState.WAITING_FOR_SCENARIO, 50));
        }

        private void Send(MultiplayerEvent code, object content = null)
        {
            _guide.RaiseEvent((byte)code, content, RaiseEventOptions.Default, SendOptions.SendReliable);
        }

        /// <summary>A change of one of the guide's scenario instances, as its ScenarioNetworkPlayer sends it.</summary>
        private void SendChange(ParameterComponentBase parameter, string fieldName, ChangeType type, JToken value, int scenarioInstanceIndex = 0)
        {
            var change = new JObject
            {
                ["scenarioInstanceIndex"] = scenarioInstanceIndex,
                ["ownerActorNumber"] = 1,
                ["interactableIdentifier"] = ScenarioScene.IdOf(parameter),
                ["parameterTitle"] = parameter.GetBaseInstance().Title,
                ["fieldName"] = fieldName,
                ["changeType"] = (int)type,
                ["value"] = value
            };
            Send(MultiplayerEvent.SCENARIO_CHANGED, new object[] { PhotonNetwork.Time, Encoding.UTF8.GetBytes(change.ToString()) });
        }

        private bool Answered(MultiplayerEvent code) => EngineLoop.RunUntil(() => _received.Any(data => data.Code == (byte)code), 200);

        private ChangeInfo LastRequest()
        {
            return JsonConvert.DeserializeObject<ChangeInfo>((string)_received.Last(data => data.Code == (byte)MultiplayerEvent.REQUEST_PARAMETER_UPDATE).CustomData);
        }

        /// <summary>
        /// The guide prepares and loads a scenario with a bed and a nurse call button, and initializes it with the explore
        /// in the given scenario instance; the explore answers each step. Returns the scenario data provider it gets.
        /// </summary>
        private IScenarioDataProvider JoinGuidesScenario(ScenarioLoadContext loadContext, int scenarioInstanceIndex, bool callRaisesTheBed = false, System.Func<GameObject> addToScene = null)
        {
            var loadInfo = new ScenarioLoadInfo { scenarioTitle = "Night shift", model = EchoExplore.models.GetLoadedModels().First(), playMode = loadContext.playMode };
            Addressables.RegisterScene(ContentSystem.GetFullCatalogInteractableSceneKey(loadInfo));
            Addressables.RegisterScene(ContentSystem.GetFullCatalogModelSceneKey(loadInfo));
            IScenarioDataProvider provided = null;
            SharedCallbacks.ScenarioDataProvided += provider => provided = provider;

            Send(MultiplayerEvent.PREPARE_SCENARIO, JsonConvert.SerializeObject(loadInfo));
            Assert.True(Answered(MultiplayerEvent.EXPLORE_COMPLETED_SCENARIO_PREPARATION_PROCESS));
            Send(MultiplayerEvent.START_SCENARIO_SCENE_LOAD);
            Assert.True(Answered(MultiplayerEvent.EXPLORE_LOADED_SCENARIO));
            var scene = new ScenarioScene();
            var bedFields = new JObject { ["defaultValue"] = 0f, ["minValue"] = 0f, ["maxValue"] = 10f, ["dataType"] = (int)ParameterDataType.FLOAT };
            _bed = scene.AddInteractable<ParameterScaleTransform>("Bed", "Height", bedFields, 0f, 0f);
            Set(_bed, "_maxScale", 10f);
            _call = scene.AddInteractable<ParameterUIButton>("Nurse call", "Button", new JObject { ["defaultValue"] = "Released" }, "Released", "Released");
            _button = _call.gameObject.AddComponent<Button>();
            UIButtonInputProvider input = _call.gameObject.AddComponent<UIButtonInputProvider>();
            Set(input, "_button", _button);
            Set(_call, "_inputProvider", input);
            _pedal = scene.AddInteractable<ParameterDeviceButton>("Pedal", "Button", new JObject { ["defaultValue"] = "Released" }, "Released", "Released");
            Set(_pedal, "_inputProvider", _pedal.gameObject.AddComponent<DeviceButtonInputProvider>());
            if (callRaisesTheBed)
            {
                scene.AddRelation(new JArray(ScenarioScene.Condition(_call, "equals", "Pressed")), ScenarioScene.Action(_bed, 8f));
            }

            addToScene?.Invoke().transform.SetParent(scene.root.transform);
            scene.root.SetActive(true);

            object synchronizer = PhotonNetwork.InstantiationContent("ScenarioSynchronizer", Vector3.zero, Quaternion.identity, 0, null, new[] { 1 });
            _guide.RaiseEvent(PhotonNetwork.INSTANTIATION_EVENT, synchronizer, new RaiseEventOptions { CachingOption = EventCaching.AddToRoomCache }, SendOptions.SendReliable);
            Assert.True(Answered(MultiplayerEvent.CLIENT_SYNCHRONIZATION_READY));
            Assert.False(EchoExplore.scenarioPlaying.Initialized);

            Send(MultiplayerEvent.GUIDE_INITIALIZING_SCENARIO_SCENE, Encoding.UTF8.GetBytes(scene.relations.ToString()));
            SendChange(_bed, "maxValue", ChangeType.INITIALIZATION_VALUE, 10f, scenarioInstanceIndex);
            SendChange(_bed, "currentValue", ChangeType.INITIALIZATION_VALUE, 2f, scenarioInstanceIndex);
            string[] guids = { ScenarioScene.IdOf(_bed), ScenarioScene.IdOf(_call), ScenarioScene.IdOf(_pedal) };
            Send(MultiplayerEvent.GUIDE_INITIALIZED_SCENARIO_SCENE, new object[] { guids, scenarioInstanceIndex, true, JsonConvert.SerializeObject(loadContext) });
            Assert.True(Answered(MultiplayerEvent.EXPLORE_INITIALIZED_SCENARIO_SCENE));
            Assert.True(EchoExplore.scenarioPlaying.Initialized);
            Assert.Equal(2f, _bed.transform.localScale.y);

            Send(MultiplayerEvent.STARTING_SCENARIO);
            Send(MultiplayerEvent.STARTED_SCENARIO, PhotonNetwork.Time);
            Assert.True(EngineLoop.RunUntil(() => EchoExplore.CurrentState == ExploreState.PLAYING_SCENARIO, 20));
            return provided;
        }

        [Fact]
        public void TheExploreJoinsTheGuidesGroupScenarioShowsItsChangesAndSendsTheTraineesInput()
        {
            IScenarioDataProvider provider = JoinGuidesScenario(new ScenarioLoadContext(1, ScenarioPlayMode.GROUP), 0);
            Assert.Equal(ScenarioPlayMode.GROUP, EchoExplore.scenarioPlaying.CurrentLoadContext.playMode);
            Assert.Equal(ParameterController.EXPLORE, _call.Instance.Controller);
            Assert.IsType<NetworkScenarioDataProvider>(provider);
            Assert.Equal(new ScenarioPlayerData(2, 2, 2), provider.GetPlayerData());

            SendChange(_bed, "currentValue", ChangeType.CONDITION_ACTION, ScenarioScene.Action(_bed, 6f));
            Assert.True(EngineLoop.RunUntil(() => _bed.transform.localScale.y == 6f, 20));

            _button.onClick.Invoke();
            Assert.True(Answered(MultiplayerEvent.REQUEST_PARAMETER_UPDATE));
            ChangeInfo request = LastRequest();
            Assert.Equal((ScenarioScene.IdOf(_call), "Button", ChangeType.USER_VALUE, 2), (request.interactableIdentifier, request.parameterTitle, request.changeType, request.ownerActorNumber));
            Assert.Equal("Pressed", (string)request.value);
        }

        [Fact]
        public void TheExploreHoldsOneProxyOfItsOwnInTheRoom()
        {
            Assert.Single(Object.FindObjectsByType<PlayerProxyBehaviour>(FindObjectsSortMode.None), proxy => proxy.View.IsMine);
        }

        /// <summary>Another trainee in the room with its player proxy (as the Explore app creates it).</summary>
        private static LoadBalancingClient JoinWithProxy(out int proxyId)
        {
            var trainee = new LoadBalancingClient();
            trainee.ConnectToMasterServer();
            Assert.True(EngineLoop.RunUntil(() => trainee.IsConnectedAndReady, 10));
            trainee.JoinRoom("EchoRoom_1");
            Assert.True(EngineLoop.RunUntil(() => trainee.CurrentRoom != null, 10));
            int id = proxyId = trainee.LocalPlayer.ActorNumber * PhotonNetwork.MAX_VIEW_IDS + 1;
            object content = PhotonNetwork.InstantiationContent("PlayerProxy", Vector3.zero, Quaternion.identity, 0, null, new[] { id });
            trainee.RaiseEvent(PhotonNetwork.INSTANTIATION_EVENT, content, new RaiseEventOptions { CachingOption = EventCaching.AddToRoomCache }, SendOptions.SendReliable);
            Assert.True(EngineLoop.RunUntil(() => PhotonView.Find(id) != null, 10));
            return trainee;
        }

        private static PlayerProxyBehaviour[] Proxies() => Object.FindObjectsByType<PlayerProxyBehaviour>(FindObjectsSortMode.None);

        [Fact]
        public void ATraineesProxyMovedByItsPlayerShowsTheSameHeadHandsAndGripOnTheOtherClient()
        {
            // The other trainee relays what the proxy sends onto its own proxy here, which reads it as the other client's copy does.
            LoadBalancingClient other = JoinWithProxy(out int copyId);
            PlayerProxyBehaviour own = Proxies().Single(proxy => proxy.View.IsMine);
            var copy = PhotonView.Find(copyId).GetComponent<PlayerProxyBehaviour>();
            other.EventReceived += data =>
            {
                if (data.Code == PhotonNetwork.SERIALIZATION_EVENT && (int)((object[])data.CustomData)[0] == own.View.ViewID)
                {
                    other.RaiseEvent(data.Code, new[] { copyId, ((object[])data.CustomData)[1] }, RaiseEventOptions.Default, SendOptions.SendReliable);
                }
            };

            var player = Object.FindFirstObjectByType<VRPlayerController>();
            player.PlayerCamera.transform.SetPositionAndRotation(new Vector3(1f, 1.7f, 2f), Quaternion.Euler(10f, 90f, 0f));
            HandController left = player.GetComponentsInChildren<HandController>()[0];
            left.transform.SetPositionAndRotation(new Vector3(1.3f, 1.2f, 2.4f), Quaternion.Euler(0f, 45f, 30f));
            left.GripAmount = 0.7f;
            left.PoseId = 3;
            EngineLoop.Run(10);

            Assert.Equal(new Vector3(1f, 1.7f, 2f), own.Head.position);
            foreach ((Transform shown, Transform moved) in new[] { (copy.Head, own.Head), (copy.LeftHand, own.LeftHand), (copy.RightHand, own.RightHand) })
            {
                Assert.True(shown.position == moved.position && shown.rotation == moved.rotation);
            }

            var hand = copy.LeftHand.GetComponent<Animator>();
            Assert.Equal((0.7f, 3, 1f), (hand.GetFloat("Flex"), hand.GetInteger("Pose"), hand.GetLayerWeight(0)));
        }

        /// <summary>A cup that the trainee can grab, whose network extension synchronizes its position and rotation.</summary>
        private static GameObject Cup(out Grabbable grabbable)
        {
            var cup = new GameObject("Cup") { tag = InteractableComponent.TAG_NAME };
            var provider = cup.AddComponent<TransformSynchronizationProvider>();
            Set(provider, "_synchronizationType", TransformSynchronizationType.POSITION | TransformSynchronizationType.ROTATION);
            grabbable = cup.AddComponent<Grabbable>();
            var grab = cup.AddComponent<VRIFGrabBasedOwnershipProvider>();
            Set(grab, "_grabbable", grabbable);
            var extension = cup.AddComponent<NetworkExtension>();
            Set(extension, "_synchronizationProviders", new NetworkSynchronizationProvider[] { provider });
            Set(extension, "_ownershipProviders", new ParameterOwnershipProvider[] { grab });
            var interactable = cup.AddComponent<InteractableComponent>();
            Set(interactable, "_useNetworkExtension", true);
            Set(interactable.Instance, "_interactableIdentifier", System.Guid.NewGuid().ToString("N"));
            return cup;
        }

        [Fact]
        public void AnInteractableMovedByTheClientThatControlsItMovesOnTheOtherClient()
        {
            Grabbable grabbable = null;
            JoinGuidesScenario(new ScenarioLoadContext(1, ScenarioPlayMode.GROUP), 0, addToScene: () => Cup(out grabbable));
            GameObject cup = grabbable.gameObject;
            Send(MultiplayerEvent.PARAMETER_NETWORK_EXTENSION, new object[] { cup.GetComponent<InteractableComponent>().Instance.InteractableIdentifier, string.Empty, 1001 });

            var pose = new object[] { new Vector3(0.5f, 1f, -2f), Quaternion.Euler(0f, 30f, 0f) };
            _guide.RaiseEvent(PhotonNetwork.SERIALIZATION_EVENT, new object[] { 1001, pose }, RaiseEventOptions.Default, SendOptions.SendReliable);
            Assert.True(EngineLoop.RunUntil(() => cup.transform.localPosition == (Vector3)pose[0] && cup.transform.localRotation == (Quaternion)pose[1], 10));

            grabbable.GrabItem(Object.FindFirstObjectByType<Grabber>());
            Assert.True(EngineLoop.RunUntil(() => cup.GetComponent<PhotonView>().IsMine, 10));
            cup.transform.localPosition = new Vector3(1f, 0.8f, 0f);
            Assert.True(EngineLoop.RunUntil(() => _received.Any(data => data.Code == PhotonNetwork.SERIALIZATION_EVENT
                && (Vector3)((object[])((object[])data.CustomData)[1])[0] == new Vector3(1f, 0.8f, 0f)), 10));
        }

        [Fact]
        public void APlayerWhoLeavesLeavesNoProxyAndOneWhoJoinsAgainHoldsOneProxyPerPlayer()
        {
            LoadBalancingClient other = JoinWithProxy(out int otherProxy);

            EchoExplore.multiplayer.EndConnectionWithGuide();
            Assert.True(EngineLoop.RunUntil(() => PhotonNetwork.NetworkClientState == ClientState.JoinedLobby, 50));
            Assert.Empty(Proxies());
            PhotonNetwork.JoinRoom("EchoRoom_1");
            Assert.True(EngineLoop.RunUntil(() => Proxies().Any(proxy => proxy.View.IsMine), 50));
            EngineLoop.Run(10);
            Assert.Equal(new[] { PhotonNetwork.LocalPlayer.ActorNumber, other.LocalPlayer.ActorNumber }, Proxies().Select(proxy => proxy.View.OwnerActorNr).OrderByDescending(actor => actor));

            other.LeaveRoom();
            Assert.True(EngineLoop.RunUntil(() => PhotonView.Find(otherProxy) == null, 10));
            Assert.Single(Proxies());
        }

        [Fact]
        public void ATraineesDeviceButtonPressInTheGuidesScenarioIsSentToTheGuide()
        {
            JoinGuidesScenario(new ScenarioLoadContext(1, ScenarioPlayMode.GROUP), 0);

            Get<InputAction>(_pedal.GetInputProvider(), "_inputAction").Press();
            Assert.True(Answered(MultiplayerEvent.REQUEST_PARAMETER_UPDATE));
            ChangeInfo request = JsonConvert.DeserializeObject<ChangeInfo>((string)_received.First(data => data.Code == (byte)MultiplayerEvent.REQUEST_PARAMETER_UPDATE).CustomData);
            Assert.Equal((ScenarioScene.IdOf(_pedal), ChangeType.USER_VALUE, 2), (request.interactableIdentifier, request.changeType, request.ownerActorNumber));
            Assert.Equal("Pressed", (string)request.value);
        }

        [Fact]
        public void ATraineeStartsAConversationWithAnAICharacterOfTheGuidesScenario()
        {
            UserInOrganization user = EchoExplore.authentication.currentUser;
            DataRequestUpdate<ScenarioData>? scenarios = null;
            EchoExplore.scenario.DownloadScenarios(user, ScenarioDownloadOptions.ForUser(user), u => scenarios = u);
            Assert.True(WaitForBackend(() => scenarios?.IsDone == true));
            ScenarioData intake = EchoExplore.scenario.GetLoadedScenarios().First(s => s.scenarioContent.meta.title == "Intake conversation");
            PrepareAI(intake);
            JoinGuidesScenario(new ScenarioLoadContext(1, ScenarioPlayMode.GROUP), 0);

            AILocalCharacterComponent nurse = SpawnInFrontOfPlayer(intake.scenarioContent.aiCharacters[0]);
            Assert.True(WaitForBackend(() => EchoExplore.aiChat.ChatViewer.IsOpened && nurse.State == AICharacterState.IN_CONVERSATION));

            Send(MultiplayerEvent.STOPPED_SCENARIO);
            Assert.True(EngineLoop.RunUntil(() => nurse.State == AICharacterState.STOPPED, 20));
        }

        [Fact]
        public void InIndividualPlayTheExploreFollowsOnlyItsInstanceAndEvaluatesTheTraineesRelationsItself()
        {
            JoinGuidesScenario(new ScenarioLoadContext(2, ScenarioPlayMode.INDIVIDUAL), 1, callRaisesTheBed: true);

            SendChange(_bed, "currentValue", ChangeType.CONDITION_ACTION, ScenarioScene.Action(_bed, 6f), 0);
            EngineLoop.Run(10);
            Assert.Equal(2f, _bed.transform.localScale.y);

            _button.onClick.Invoke();
            Assert.True(EngineLoop.RunUntil(() => _bed.transform.localScale.y == 8f, 20));
            Assert.True(Answered(MultiplayerEvent.REQUEST_PARAMETER_UPDATE));
            ChangeInfo request = LastRequest();
            Assert.Equal((ScenarioScene.IdOf(_bed), ChangeType.CONDITION_ACTION, 1), (request.interactableIdentifier, request.changeType, request.scenarioInstanceIndex));
        }
    }
}
