/*
 * Platform data contract that gives user data as JSON, a VR check, the app type, the subscription
 * tier and a content-loaded event.
 */
using Echo.Shared;
using Newtonsoft.Json.Linq;
using System;

namespace Echo
{
    public interface IPlatformDataProvider
    {
        JObject GetUserData();
        bool IsVRPlatform();
        EchoAppType GetAppType();
        SubscriptionTier GetSubscriptionTier();
        event Action ContentLoaded;

    }
}
