using System;
using Newtonsoft.Json;

namespace Echo.Networking
{
    /// <summary>
    /// Access to the addressable content of a session's organisation, as a Guide shares it with its Explore clients.
    /// </summary>
    [Serializable]
    public struct AddressableContentInfo
    {
        public string catalogStorageSasToken;

        public static AddressableContentInfo FromJson(string json)
        {
            return string.IsNullOrEmpty(json) ? default : JsonConvert.DeserializeObject<AddressableContentInfo>(json);
        }
    }
}
