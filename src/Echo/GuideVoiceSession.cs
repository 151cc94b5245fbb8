/*
 * Photon custom property keys for switching off a guide's voice chat and for listing muted voices.
 */
namespace Echo
{
    public static class GuideVoiceSession
    {
        //Photon Custom Properties
        public const string DISABLED_PROPERTY_NAME = "VoiceChatDisabled";
        public const string MUTED_VOICES_PROPERTY_NAME = "MutedVoices";
    }
}
