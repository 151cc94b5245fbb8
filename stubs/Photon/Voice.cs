// Stand-in for Photon Voice (Photon.Voice, Photon.Voice.Unity, Photon.Voice.PUN): a voice client that follows the PUN room on the loopback server; nothing is recorded or played.
using System;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.Unity;
using UnityEngine;

namespace Photon.Voice
{
    /// <summary>A recording device, by name.</summary>
    public struct DeviceInfo
    {
        public DeviceInfo(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public sealed class LevelMeter
    {
        /// <summary>Nothing is recorded, so the peak stays at zero.</summary>
        public float CurrentPeakAmp => 0f;
    }

    public sealed class VoiceDetector
    {
        /// <summary>Nothing is recorded, so no voice is ever detected.</summary>
        public bool Detected => false;
    }
}

namespace Photon.Voice.Unity
{
    /// <summary>Unity's recording devices as Photon Voice reads them: the host's devices, as the audio utilities list them.</summary>
    public static class UnityMicrophone
    {
        public static string[] devices => global::Utilities.Audio.Microphone.devices;
    }

    /// <summary>The local voice source. It keeps its settings; nothing is recorded or transmitted.</summary>
    public class Recorder : MonoBehaviour
    {
        public bool RecordingEnabled { get; set; }

        public bool TransmitEnabled { get; set; }

        public AudioClip AudioClip { get; set; }

        public DeviceInfo MicrophoneDevice { get; set; }

        public float VoiceDetectionThreshold { get; set; } = 0.01f;

        public bool IsCurrentlyTransmitting => false;

        public LevelMeter LevelMeter { get; } = new LevelMeter();

        public VoiceDetector VoiceDetector { get; } = new VoiceDetector();
    }

    /// <summary>A remote voice's link to the player who speaks.</summary>
    public class RemoteVoiceLink
    {
        public int PlayerId { get; internal set; }
    }

    /// <summary>Plays a remote voice; no remote voice reaches this process, so it never plays.</summary>
    public class Speaker : MonoBehaviour
    {
        public bool IsPlaying => false;

        public int Lag => 0;

        public RemoteVoiceLink RemoteVoice { get; internal set; }
    }

    public class VoiceConnection : MonoBehaviour
    {
        public LoadBalancingClient Client { get; } = new LoadBalancingClient();

        /// <summary>Raised when a remote voice is linked to a speaker; no remote voice reaches this process.</summary>
        public event Action<Speaker> SpeakerLinked;

        public void RemoveRecorder(Recorder recorder)
        {
        }
    }
}

namespace Photon.Voice.PUN
{
    /// <summary>
    /// The voice client of a PUN app: when the PUN client joins a room it connects and joins the room's voice room
    /// ("&lt;room&gt;_voice_") on the loopback server; when the PUN client leaves, it leaves and disconnects.
    /// </summary>
    public class PunVoiceClient : VoiceConnection
    {
        private const string VOICE_ROOM_SUFFIX = "_voice_";

        private PunFollower _follower;

        private void OnEnable()
        {
            _follower ??= new PunFollower(this);
            PhotonNetwork.AddCallbackTarget(_follower);
        }

        private void OnDisable()
        {
            PhotonNetwork.RemoveCallbackTarget(_follower);
        }

        private sealed class PunFollower : IMatchmakingCallbacks, IConnectionCallbacks
        {
            private readonly PunVoiceClient _voiceClient;

            public PunFollower(PunVoiceClient voiceClient)
            {
                _voiceClient = voiceClient;
            }

            public void OnJoinedRoom()
            {
                LoadBalancingClient client = _voiceClient.Client;
                string voiceRoomName = PhotonNetwork.CurrentRoom.Name + VOICE_ROOM_SUFFIX;
                var follower = new VoiceRoomJoiner(client, voiceRoomName);
                client.AddCallbackTarget(follower);
                client.ConnectToMasterServer();
            }

            public void OnLeftRoom() => _voiceClient.Client.Disconnect();

            public void OnDisconnected(DisconnectCause cause) => _voiceClient.Client.Disconnect();

            public void OnFriendListUpdate(System.Collections.Generic.List<FriendInfo> friendList)
            {
            }

            public void OnCreatedRoom()
            {
            }

            public void OnCreateRoomFailed(short returnCode, string message)
            {
            }

            public void OnJoinRoomFailed(short returnCode, string message)
            {
            }

            public void OnJoinRandomFailed(short returnCode, string message)
            {
            }

            public void OnConnected()
            {
            }

            public void OnConnectedToMaster()
            {
            }

            public void OnRegionListReceived(RegionHandler regionHandler)
            {
            }

            public void OnCustomAuthenticationResponse(System.Collections.Generic.Dictionary<string, object> data)
            {
            }

            public void OnCustomAuthenticationFailed(string debugMessage)
            {
            }
        }

        /// <summary>Joins (or creates) the voice room once the voice client reaches the master server.</summary>
        private sealed class VoiceRoomJoiner : IConnectionCallbacks
        {
            private readonly LoadBalancingClient _client;
            private readonly string _roomName;

            public VoiceRoomJoiner(LoadBalancingClient client, string roomName)
            {
                _client = client;
                _roomName = roomName;
            }

            public void OnConnectedToMaster()
            {
                _client.RemoveCallbackTarget(this);
                _client.CreateRoom(_roomName, new RoomOptions { IsVisible = false }, true);
            }

            public void OnConnected()
            {
            }

            public void OnDisconnected(DisconnectCause cause) => _client.RemoveCallbackTarget(this);

            public void OnRegionListReceived(RegionHandler regionHandler)
            {
            }

            public void OnCustomAuthenticationResponse(System.Collections.Generic.Dictionary<string, object> data)
            {
            }

            public void OnCustomAuthenticationFailed(string debugMessage)
            {
            }
        }
    }

    /// <summary>Links a networked object's PhotonView to its recorder (when it is the local player's) or speaker.</summary>
    public class PhotonVoiceView : MonoBehaviourPun
    {
        protected PunVoiceClient punVoiceClient;

        public Recorder RecorderInUse { get; set; }

        public Speaker SpeakerInUse { get; private set; }

        protected virtual void Awake()
        {
            punVoiceClient = FindFirstObjectByType<PunVoiceClient>();
            SpeakerInUse = GetComponentInChildren<Speaker>(true);
        }

        protected void SetupRecorder()
        {
            RecorderInUse ??= GetComponentInChildren<Recorder>(true);
        }
    }
}
