using System.Collections.Generic;
using Echo.Audio;
using Echo.Networking;
using Echo.Scenario;
using Echo.Shared.Api;
using Echo.Shared.Player;
using Echo.Shared.ThirdParty.VRIF;
using Echo.Tests.Player;
using Echo.Thirdparty.VRIF;
using Echo.VoiceChat;
using ExitGames.Client.Photon;
using BNG;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.PUN;
using Photon.Voice.Unity;
using UnityEngine;
using Xunit;

namespace Echo.Tests
{
    public class MultiplayerTests : EngineTestBase
    {
        private class Multiplayer : EchoMultiplayerSystem
        {
            public readonly RoomList rooms = new RoomList();
            public readonly List<byte> events = new List<byte>();
            public bool connected;
            public bool joined;
            public bool left;
            public Hashtable changedProperties;

            protected override void OnEnable()
            {
                base.OnEnable();
                ConnectedToMaster += () => connected = true;
                JoinedRoom += () => joined = true;
                LeftRoom += () => left = true;
                RoomPropertiesUpdated += properties => changedProperties = properties;
            }

            public override void OnRoomListUpdate(List<RoomInfo> roomList) => rooms.Update(roomList);

            protected override void OnEvent(EventData data) => events.Add(data.Code);
        }

        private static Multiplayer ConnectedSystem()
        {
            var system = new GameObject("Multiplayer").AddComponent<Multiplayer>();
            Assert.True(PhotonNetwork.ConnectUsingSettings());
            Assert.True(EngineLoop.RunUntil(() => system.connected, 10));
            return system;
        }

        [Fact]
        public void MultiplayerSystemFollowsTheRoomItsPropertiesAndTheEventsAddressedToIt()
        {
            Multiplayer system = ConnectedSystem();
            PhotonNetwork.CreateRoom("EchoRoom_1", new RoomOptions());
            Assert.True(EngineLoop.RunUntil(() => system.joined, 10));
            Assert.True(PhotonNetwork.IsMasterClient);

            PUNSession.SetRoomProperty("PlaythroughIdentifier", "run-1");
            Assert.True(EngineLoop.RunUntil(() => system.changedProperties != null, 10));
            Assert.Equal("run-1", system.changedProperties["PlaythroughIdentifier"]);
            Assert.Equal("run-1", PUNSession.GetRoomProperty<string>("PlaythroughIdentifier"));

            PhotonNetwork.RaiseEvent((byte)MultiplayerEvent.PREPARE_SCENARIO, "{}", new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
            PhotonNetwork.RaiseEvent((byte)MultiplayerEvent.EXPLORE_LOADED_SCENARIO, null, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
            PhotonNetwork.RaiseEvent((byte)MultiplayerEvent.RETURN_TO_LOBBY, null, new RaiseEventOptions { TargetActors = new[] { 2 } }, SendOptions.SendReliable);
            EngineLoop.Run(3);
            Assert.Equal(new[] { (byte)MultiplayerEvent.EXPLORE_LOADED_SCENARIO }, system.events);

            system.connected = false;
            PhotonNetwork.LeaveRoom();
            Assert.True(EngineLoop.RunUntil(() => system.left && system.connected, 10));
            Assert.False(PhotonNetwork.InRoom);
        }

        [Fact]
        public void ExploreFindsAndJoinsTheGuidesRoomByItsEncryptedSessionId()
        {
            var properties = new Hashtable
            {
                ["SessionId"] = EncryptionUtility.EncryptString("192168001020"),
                ["AppVersion"] = EncryptionUtility.EncryptString(Application.version),
                ["DatabaseCredentials"] = "not listed"
            };
            Room guideRoom = LoopbackServer.AddRemoteRoom("EchoRoom_192168001020", new RoomOptions
            {
                MaxPlayers = 4,
                CustomRoomProperties = properties,
                CustomRoomPropertiesForLobby = new[] { "SessionId", "AppVersion" }
            });
            guideRoom.Players[1].SetCustomProperties(new Hashtable { ["ScenarioPlayMode"] = (int)ScenarioPlayMode.INDIVIDUAL });

            Multiplayer explore = ConnectedSystem();
            PhotonNetwork.JoinLobby();
            EngineLoop.Run(3);
            Assert.Null(explore.rooms.FindRoomWithCustomProperty("SessionId", EncryptionUtility.EncryptString("192168001021")));
            RoomInfo room = explore.rooms.FindRoomWithCustomProperty("SessionId", EncryptionUtility.EncryptString("192168001020"));
            Assert.Equal(Application.version, EncryptionUtility.DecryptString(PUNSession.GetProperty<string>(room, "AppVersion")));
            Assert.Null(PUNSession.GetProperty<string>(room, "DatabaseCredentials"));

            PhotonNetwork.JoinRoom(room.Name);
            Assert.True(EngineLoop.RunUntil(() => explore.joined, 10));
            Assert.Equal(2, PhotonNetwork.LocalPlayer.ActorNumber);
            Assert.False(PhotonNetwork.IsMasterClient);
            Assert.Equal("not listed", PUNSession.GetRoomProperty<string>("DatabaseCredentials"));
            Assert.True(PUNSession.TryGetGuideProperty("ScenarioPlayMode", out ScenarioPlayMode playMode));
            Assert.Equal(ScenarioPlayMode.INDIVIDUAL, playMode);
            Assert.Equal(2, guideRoom.PlayerCount);
        }

        [Fact]
        public void PlayersWithoutAUserIdAreGuestsNamedAfterTheirNumber()
        {
            ConnectedSystem();
            PhotonNetwork.CreateRoom("EchoRoom_2", new RoomOptions());
            EngineLoop.Run(2);
            Room room = PhotonNetwork.CurrentRoom;
            var explore = LoopbackServer.AddRemotePlayer(room, string.Empty);

            Assert.True(PUNSession.IsGuest(explore));
            Assert.Equal("Explorer (1)", PUNSession.GetUsername(explore));

            PUNSession.SetStringValue(explore, "UserId", "user-7", false);
            PUNSession.IncrementIntValue(explore, "AIInteractionAmount");
            EngineLoop.Run(2);
            Assert.False(PUNSession.IsGuest(explore));
            Assert.Equal(1, explore.CustomProperties["AIInteractionAmount"]);
        }

        [Fact]
        public void SessionIdIsTheGuidesLocalAddress()
        {
            Assert.Equal("192.168.1.20", ConnectionUtility.GetLocalIpAddressFromSessionId("192168001020"));
            Assert.Equal(string.Empty, ConnectionUtility.GetLocalIpAddressFromSessionId("19216800102"));

            string sessionId = ConnectionUtility.GetSessionIdForLocalIpAddress();
            Assert.True(System.Net.IPAddress.TryParse(ConnectionUtility.GetLocalIpAddressFromSessionId(sessionId), out _));
        }

        [Fact]
        public void GuideMutesAVoiceThroughTheVoiceRoomsProperties()
        {
            var voiceObject = new GameObject("Voice");
            PunVoiceClient voiceClient = voiceObject.AddComponent<PunVoiceClient>();
            ConnectedSystem();
            PhotonNetwork.CreateRoom("EchoRoom_3", new RoomOptions());
            Assert.True(EngineLoop.RunUntil(() => voiceClient.Client.CurrentRoom != null, 10));

            var mutedVoices = new MutedVoiceList(voiceClient);
            mutedVoices.UpdateMuteState(3, true);
            mutedVoices.UpdateMuteState(4, true);
            mutedVoices.UpdateMuteState(3, false);
            EngineLoop.Run(2);

            Assert.Equal(new[] { 4 }, voiceClient.Client.CurrentRoom.CustomProperties[GuideVoiceSession.MUTED_VOICES_PROPERTY_NAME]);
        }

        [Fact]
        public void MicrophoneSensitivityIsRememberedForTheNextRecorder()
        {
            var deviceProvider = new GameObject("Devices").AddComponent<AudioDeviceProvider>();
            Recorder recorder = deviceProvider.gameObject.AddComponent<Recorder>();
            new VoiceInteractor(deviceProvider, recorder).SetMicrophoneSensitivity(0.2f);

            Recorder nextRecorder = new GameObject("Recorder").AddComponent<Recorder>();
            new VoiceInteractor(deviceProvider, nextRecorder).InitializeMicrophoneSensitivity();

            Assert.Equal(0.2f, nextRecorder.VoiceDetectionThreshold);
        }

        [Fact]
        public void ProxyRegistryFindsTheProxyThatAnActorControls()
        {
            var guideProxy = new StandalonePlayerProxy();
            PlayerProxyRegistry.Register(guideProxy);

            Assert.Same(guideProxy, PlayerProxyRegistry.Find(1));
            Assert.Null(PlayerProxyRegistry.Find(2));

            PlayerProxyRegistry.Unregister(guideProxy);
            Assert.Null(PlayerProxyRegistry.Find(1));
        }

        [Fact]
        public void HandStateOfTheLocalPlayerDrivesTheProxysHandAnimators()
        {
            var playerObject = new GameObject("Player");
            var provider = playerObject.AddComponent<VRIFPlayerDataProvider>();
            var animators = new Animator[2];
            foreach ((string hand, int index, bool holding) in new[] { ("left", 0, false), ("right", 1, true) })
            {
                HandController controller = new GameObject(hand).AddComponent<HandController>();
                controller.grabber = controller.gameObject.AddComponent<Grabber>();
                controller.GripAmount = 0.4f;
                controller.PointAmount = 0.7f;
                controller.ThumbAmount = 0.2f;
                controller.PoseId = 3;
                var device = controller.gameObject.AddComponent<VRIFTrackedDeviceInfo>();
                if (holding)
                {
                    device.StartInteraction(TrackedDeviceInteraction.HELD_ITEM_INTERACTION);
                }

                Set(provider, $"_{hand}HandController", controller);
                Set(provider, $"_{hand}TrackedDeviceInfo", device);
                animators[index] = new GameObject(hand + " proxy hand").AddComponent<Animator>();
                animators[index].runtimeAnimatorController = RuntimeAnimatorController.Create("Hand",
                    new AnimatorControllerParameter { name = "Flex" },
                    new AnimatorControllerParameter { name = "Pose", type = AnimatorControllerParameterType.Int });
            }

            var synchronizer = new GameObject("Proxy").AddComponent<VRIFPlayerDataSynchronizer>();
            Set(synchronizer, "_leftHandAnimator", animators[0]);
            Set(synchronizer, "_rightHandAnimator", animators[1]);
            synchronizer.SynchronizeData(provider.GetObservableData());

            Assert.Equal((0.4f, 0.7f, 0.2f, 3), (animators[0].GetFloat("Flex"), animators[0].GetLayerWeight(2), animators[0].GetLayerWeight(1), animators[0].GetInteger("Pose")));
            Assert.Equal((1f, 0f, 0f, 3), (animators[1].GetFloat("Flex"), animators[1].GetLayerWeight(2), animators[1].GetLayerWeight(1), animators[1].GetInteger("Pose")));
        }

        [Fact]
        public void VoicesMuteAndDisableThroughTheirRecorderOrSpeaker()
        {
            Recorder recorder = new GameObject("Recorder").AddComponent<Recorder>();
            var localVoice = new LocalVoice(recorder);
            localVoice.Disable(false);
            localVoice.Mute(true);
            Assert.True(recorder.RecordingEnabled && !recorder.TransmitEnabled);
            Assert.True(localVoice.IsMuted && !localVoice.IsDisabled);

            var speakerObject = new GameObject("Speaker");
            AudioSource audioSource = speakerObject.AddComponent<AudioSource>();
            audioSource.volume = 0.8f;
            var remoteVoice = new RemoteVoice(speakerObject.AddComponent<Speaker>());
            remoteVoice.Mute(true);
            Assert.True(remoteVoice.IsMuted);
            remoteVoice.Mute(false);
            Assert.Equal(0.8f, audioSource.volume);
        }
    }
}
