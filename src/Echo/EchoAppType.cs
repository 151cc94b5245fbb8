namespace Echo
{
    public enum EchoAppType
    {
        GUIDE,
        EXPLORE,
        CREATE,
        MYECHO,
        DEV_ENVIRONMENT,
        UNKNOWN
    }
}
