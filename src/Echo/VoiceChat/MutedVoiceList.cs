using System.Collections.Generic;
using Photon.Voice.PUN;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace Echo.VoiceChat
{
    /// <summary>
    /// The players the guide has muted, shared with everyone in the voice room as a room property.
    /// </summary>
    public class MutedVoiceList
    {
        private readonly PunVoiceClient _voiceClient;
        private readonly List<int> _mutedPlayerIds = new List<int>();

        public MutedVoiceList(PunVoiceClient voiceClient)
        {
            _voiceClient = voiceClient;
        }

        public void UpdateMuteState(int playerId, bool value)
        {
            if (value == _mutedPlayerIds.Contains(playerId))
            {
                return;
            }

            if (value)
            {
                _mutedPlayerIds.Add(playerId);
            }
            else
            {
                _mutedPlayerIds.Remove(playerId);
            }

            var properties = new Hashtable { [GuideVoiceSession.MUTED_VOICES_PROPERTY_NAME] = _mutedPlayerIds.ToArray() };
            _voiceClient.Client.CurrentRoom.SetCustomProperties(properties);
        }
    }
}
