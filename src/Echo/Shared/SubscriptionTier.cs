namespace Echo.Shared
{
    public enum SubscriptionTier
    {
        NONE = 0,
        INDIVIDUAL = 1,
        TEAM = 2,
        ENTERPRISE = 3
    }
}
