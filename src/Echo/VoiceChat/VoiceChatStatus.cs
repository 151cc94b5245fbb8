namespace Echo.VoiceChat
{
    public enum VoiceChatStatus
    {
        UNINITIALIZED,
        CONNECTING,
        CONNECTED,
        DISCONNECTED
    }
}
