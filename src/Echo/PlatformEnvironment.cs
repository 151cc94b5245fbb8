/*
 * Serializable settings that give the platform API URL and its subscription key.
 */
using System;

namespace Echo
{
    [Serializable]
    public struct PlatformEnvironment
    {
        public string apiUrl;
        public string subscriptionKey;
    }
}
