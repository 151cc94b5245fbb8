using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.PUN;
using Photon.Voice.Unity;

namespace Echo.AI
{
    /// <summary>
    /// Due to the way we handle AI characters with respect to ownership, we have to slightly change
    /// the way the <see cref="PhotonVoiceView"/> works to play nice with AI lip synchronization.
    /// 
    /// One of the main difference are that the ownership of a PhotonVoice object can vary completely
    /// from its PhotonView's ownership.
    ///
    /// To achieve this the recorder is set up whenever the local player becomes the owner, and the
    /// setup is undone whenever ownership moves to another player.
    /// 
    /// </summary>
    public class AIVoiceView : PhotonVoiceView, IOnPhotonViewOwnerChange
    {
        /// <summary>
        /// The callback is registered here so that every later ownership change reaches
        /// OnOwnerChange.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            photonView.AddCallback<IOnPhotonViewOwnerChange>(this);
        }

        public void OnOwnerChange(Player newOwner, Player previousOwner)
        {
            // Recorder setup follows voice ownership, not only the view's initial owner.
            if (newOwner.IsLocal)
            {
                base.SetupRecorder();
                return;
            }

            UndoRecorderSetup();
        }
        

        /// <summary>
        /// The recorder is removed from the voice connection and the reference is cleared, so a
        /// later SetupRecorder starts fresh.
        /// </summary>
        private void UndoRecorderSetup()
        {
            var voiceConnection = (VoiceConnection)punVoiceClient;
            voiceConnection.RemoveRecorder(RecorderInUse);
            RecorderInUse = null;
        }
    }
}
