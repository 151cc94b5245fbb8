/*
 * Runs voice chat for guide and explore sessions by registering for Photon connection, matchmaking
 * and room callbacks. Status reaches CONNECTED only once a room is joined. It keeps one Voice
 * entry for the local player plus one per linked remote speaker. The guide controls chat through
 * room custom properties, and clients apply VoiceChatDisabled and MutedVoices changes in
 * OnRoomPropertiesUpdate. The shared _disabled flag seeds every new voice, so it is settled on
 * joining before the local voice is made.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.PUN;
using Photon.Voice.Unity;
using UnityEngine;
using UnityEngine.Serialization;
using Echo.Audio;

namespace Echo.VoiceChat
{
    /// <summary>
    ///     Manages voice chat services using Photon Voice.
    /// </summary>
    public class VoiceChatSystem : EchoSystem, IConnectionCallbacks, IMatchmakingCallbacks, IInRoomCallbacks
    {
        /// <summary>
        /// Remote voices with this player id are labelled as the guide; all other ids are labelled
        /// as explorers.
        /// </summary>
        const int GUIDE_PLAYER_ID = 1;

        public VoiceChatStatus Status { get; private set; }
        
        [Header("Settings")]
        [SerializeField, Tooltip("Whether to use the voice chat system.")]
        bool _useVoiceChat = true;

        /// <summary>
        /// FormerlySerializedAs lets values saved under the name _muted load into this field. At
        /// runtime it is overwritten on joining a room and whenever the VoiceChatDisabled room
        /// property changes.
        /// </summary>
        [FormerlySerializedAs("_muted")]
        [SerializeField, Tooltip("Whether the voice chat should be disabled. Can only be set outside of runtime.")]
        private bool _disabled = true;

        public bool IsDisabled => _disabled;

        [Header("References")]
        [SerializeField]
        PunVoiceClient _voiceClient;

        [SerializeField]
        Recorder _recorder;

        public Recorder LocalRecorder => _recorder;

        [SerializeField]
        AudioDeviceProvider _deviceProvider;

        public VoiceInteractor LocalVoiceInteractor { get; private set; }

        [Header("Runtime")]
        [SerializeField]
        List<Voice> _voices = new();

        LocalVoice _localVoice;

        MutedVoiceList _mutedVoices;

        public PunVoiceClient VoiceClient => _voiceClient;

        public event Action<VoiceChatStatus> StatusChanged;
        public event Action<Voice> VoiceAdded;
        public event Action<Voice> VoiceRemoved;

        void Awake()
        {
            LocalVoiceInteractor = new VoiceInteractor(_deviceProvider, _recorder);
        }

        void Start()
        {
            if (!_useVoiceChat) {
                Debug.Log("[Voice] Skipping voice chat initialization.");
                return;
            }
            
            Debug.Log("[Voice] Initializing voice chat.");
            
            // Registering with the client routes the callback methods below to this instance;
            // OnDestroy removes it under the same _useVoiceChat condition.
            _voiceClient.Client.AddCallbackTarget(this);

            _voiceClient.SpeakerLinked += OnSpeakerLinked;

            // MuteVoice depends on this list, which exists by then because Status can only reach
            // CONNECTED through the callbacks registered above.
            _mutedVoices = new MutedVoiceList(_voiceClient);

            LocalVoiceInteractor.InitializeDeviceName();
            LocalVoiceInteractor.InitializeMicrophoneSensitivity();
        }

        void Update()
        {
            foreach (var voice in _voices) {
                voice.UpdateEvents();
            }
        }

        void OnDestroy()
        {
            if (_useVoiceChat) _voiceClient.Client.RemoveCallbackTarget(this);
        }

        /// <summary>
        ///     Enables/Disables voice chatting. Only available for guide.
        /// </summary>
        /// <param name="value">Enabled/disabled state</param>
        public void DisableVoiceChat(bool value)
        {
            if (!EchoGuide.IsGuideApplication) {
                Debug.LogWarning("[Voice] Only the guide can enable/disable voices.");
                return;
            }

            if (Status != VoiceChatStatus.CONNECTED) {
                Debug.LogWarning("[Voice] Cannot enable/disable voices. Not connected to voice chat.");
                return;
            }

            // The value is saved locally as well as in the room, so OnJoinedRoomForGuide can
            // restore it in a later session.
            PlayerPrefUtility.SetBool("VoiceChatDisabled", value);

            // Only the room property is written here; _disabled and the local voice change when
            // the update is handled in OnRoomPropertiesUpdate.
            SetDisabledRoomPropertyForGuide(value);
        }

        /// <summary>
        ///     Mutes/Unmutes a voice. Only available for guide.
        /// </summary>
        /// <param name="playerId">The player id of the voice</param>
        /// <param name="value">The mute state</param>
        public void MuteVoice(int playerId, bool value)
        {
            if (!EchoGuide.IsGuideApplication) {
                Debug.LogWarning("[Voice] Only the guide can mute/unmute voices.");
                return;
            }

            if (Status != VoiceChatStatus.CONNECTED) {
                Debug.LogWarning("[Voice] Cannot mute/unmute voice. Not connected to voice chat.");
                return;
            }

            // Only the muted list changes here; each client's own mute state follows the
            // MutedVoices room property handled in OnRoomPropertiesUpdate.
            _mutedVoices.UpdateMuteState(playerId, value);
        }

        public string[] GetDeviceDisplayNames()
        {
            var names = new List<string>();
            foreach (var device in _deviceProvider.devices) {
                names.Add(device.displayName);
            }

            return names.ToArray();
        }

        #region IConnectionCallbacks

        public void OnConnected()
        {
        }

        public void OnConnectedToMaster()
        {
            // Reaching the master server is not enough to talk, so the status stays CONNECTING
            // until OnJoinedRoom.
            SetStatus(VoiceChatStatus.CONNECTING);
        }

        public void OnDisconnected(DisconnectCause cause)
        {
            SetStatus(VoiceChatStatus.UNINITIALIZED);
            Debug.Log($"[Voice] Disconnected from voice chat. Cause: {cause}");
        }

        public void OnRegionListReceived(RegionHandler regionHandler)
        {
        }

        public void OnCustomAuthenticationResponse(Dictionary<string, object> data)
        {
        }

        public void OnCustomAuthenticationFailed(string debugMessage)
        {
        }

        #endregion

        #region IMatchmakingCallbacks

        public void OnFriendListUpdate(List<FriendInfo> friendList)
        {
        }

        public void OnCreatedRoom()
        {
        }

        public void OnCreateRoomFailed(short returnCode, string message)
        {
        }

        public void OnJoinedRoom()
        {
            // The disabled flag is settled first because AddLocalVoice seeds the local voice from
            // _disabled. The guide takes it from its saved preference, an explorer from the room
            // property, and other app types keep the current value.
            switch (EchoApp.GetAppType()) {
                case EchoAppType.GUIDE:
                    OnJoinedRoomForGuide();
                    break;
                case EchoAppType.EXPLORE:
                    GetMutedRoomPropertyForExplore();
                    break;
            }

            AddLocalVoice();

            // CONNECTED is set last, so StatusChanged listeners already find the local voice in
            // the list.
            SetStatus(VoiceChatStatus.CONNECTED);

            Debug.Log("[Voice] Joined voice chat room.");
        }

        void OnJoinedRoomForGuide()
        {
            // A saved preference wins over the serialized default; on first use the default is
            // saved instead, and either way the value is published to the room.
            if (PlayerPrefUtility.TryGetBool("VoiceChatDisabled", out bool value)) {
                _disabled = value;
            }
            else {
                value = _disabled;
                PlayerPrefUtility.SetBool("VoiceChatDisabled", value);
            }

            SetDisabledRoomPropertyForGuide(value);
        }

        public void OnJoinRoomFailed(short returnCode, string message)
        {
            SetStatus(VoiceChatStatus.DISCONNECTED);

            Debug.Log($"[Voice] Failed to join voice chat room. Return code: {returnCode}. Message: {message}");
        }

        public void OnJoinRandomFailed(short returnCode, string message)
        {
        }

        public void OnLeftRoom()
        {
            _voices.Clear();
        }

        #endregion

        #region IInRoomCallbacks

        public void OnPlayerEnteredRoom(Player newPlayer)
        {
        }

        public void OnPlayerLeftRoom(Player otherPlayer)
        {
            RemoveVoice(otherPlayer.ActorNumber);
        }

        public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
        {
            // Both keys may arrive in one update and are applied independently; values are unboxed
            // directly, so they must be a bool and an int array.
            if (propertiesThatChanged.TryGetValue("VoiceChatDisabled", out object value)) {
                DisableLocalVoice((bool) value);
            }

            if (propertiesThatChanged.TryGetValue("MutedVoices", out object mutedVoices)) {
                UpdateLocalVoiceMutedState((int[]) mutedVoices);
            }
        }

        public void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps)
        {
        }

        public void OnMasterClientSwitched(Player newMasterClient)
        {
        }

        #endregion

        void OnSpeakerLinked(Speaker speaker)
        {
            // Check if the speaker is a part of this VoiceChatSystem.
            if (!TransformUtility.IsParentedBy<VoiceChatSystem>(speaker.transform, this)) return;

            // A speaker linked again for a known player is rebound to the existing entry, keeping
            // one remote voice per player; new players get an entry seeded with the current
            // _disabled flag.
            if (TryGetRemoteVoice(speaker, out var remoteVoice)) {
                remoteVoice.SetSpeaker(speaker);
            }
            else {
                remoteVoice = CreateRemoteVoice(speaker, _disabled);
                AddVoice(remoteVoice);
            }
        }

        #region Room Property Helpers

        // Should only be called by the guide.
        void SetDisabledRoomPropertyForGuide(bool value)
        {
            // The whole custom property table is sent back with one key changed; CurrentRoom must
            // exist, which holds because both callers run only after OnJoinedRoom.
            var properties = _voiceClient.Client.CurrentRoom.CustomProperties;

            properties["VoiceChatDisabled"] = value;

            _voiceClient.Client.CurrentRoom.SetCustomProperties(properties);
        }
        
        void GetMutedRoomPropertyForExplore()
        {
            // Expects the guide to have already published VoiceChatDisabled; if the key is absent,
            // the bool cast fails.
            var value = (bool)_voiceClient.Client.CurrentRoom.CustomProperties["VoiceChatDisabled"];

            _disabled = value;
        }

        #endregion

        #region Voice Methods

        void AddLocalVoice()
        {
            var localVoice = CreateLocalVoice(_recorder, _disabled);
            _localVoice = localVoice;
            AddVoice(localVoice);
        }

        void DisableLocalVoice(bool value)
        {
            _disabled = value;
            _localVoice.Disable(value);

            Debug.Log($"[Voice] Toggled disability to {value}.");
        }

        void AddVoice(Voice voice)
        {
            _voices.Add(voice);
            VoiceAdded?.Invoke(voice);
        }

        void RemoveVoice(int playerId)
        {
            // Scans from the end and stops at the first match, so with duplicate ids only the most
            // recently added voice is removed and one VoiceRemoved fires.
            for (int i = _voices.Count - 1; i >= 0; i--) {
                if (_voices[i].playerId == playerId) {
                    var voice = _voices[i];
                    _voices.RemoveAt(i);
                    VoiceRemoved?.Invoke(voice);
                    return;
                }
            }
        }

        bool TryGetRemoteVoice(Speaker speaker, out RemoteVoice remoteVoice)
        {
            remoteVoice = null;
            foreach (var voice in _voices) {
                // Only RemoteVoice entries count, so another kind of entry that shares the id is
                // passed over.
                if (voice.playerId == speaker.RemoteVoice.PlayerId && voice is RemoteVoice remoteVoice_) {
                    remoteVoice = remoteVoice_;
                    return true;
                }
            }

            return false;
        }

        void UpdateLocalVoiceMutedState(int[] mutedVoices)
        {
            // The local player is muted exactly when its id is in the array; the early return
            // skips Mute and the log when an update leaves that unchanged, such as one that only
            // changes another player's entry.
            bool isMuted = Array.IndexOf(mutedVoices, _localVoice.playerId) != -1;
            if (isMuted == _localVoice.IsMuted) return;

            _localVoice.Mute(isMuted);

            Debug.Log($"[Voice] Toggled mute to {isMuted}.");
        }

        #endregion

        #region Helpers

        void SetStatus(VoiceChatStatus newStatus)
        {
            Status = newStatus;
            StatusChanged?.Invoke(newStatus);
        }

        static LocalVoice CreateLocalVoice(Recorder recorder, bool disabled)
        {
            int runtimePlayerId = PhotonNetwork.LocalPlayer.ActorNumber;

            string resource = EchoGuide.IsGuideApplication ? "Guide (me)" : "Explorer (me)";

            var voice = new LocalVoice(recorder) {
                name = resource,
                isGuide = EchoGuide.IsGuideApplication,
                playerId = runtimePlayerId
            };

            voice.Disable(disabled);

            return voice;
        }

        static RemoteVoice CreateRemoteVoice(Speaker speaker, bool disabled)
        {
            int runtimePlayerId = speaker.RemoteVoice.PlayerId;

            RemoteVoice voice;
            // Player id 1 becomes "Guide", and other ids become explorers numbered id minus one,
            // so player 3 is "Explorer (2)".
            if (runtimePlayerId == GUIDE_PLAYER_ID) {
                voice = new RemoteVoice(speaker) {
                    name = "Guide",
                    isGuide = true,
                    playerId = runtimePlayerId
                };
            }
            else {
                voice = new RemoteVoice(speaker) {
                    name = $"Explorer ({runtimePlayerId - 1})",
                    isGuide = false,
                    playerId = runtimePlayerId
                };
            }

            voice.Disable(disabled);

            return voice;
        }

        #endregion
    }
}
