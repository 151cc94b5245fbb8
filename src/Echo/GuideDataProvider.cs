/*
 * Supplies Guide app data to shared code. It registers itself through SharedCallbacks on Start,
 * and raises ContentLoaded each time EchoGuide reports that scenario scenes have loaded.
 */
using Echo.Shared;
using Newtonsoft.Json.Linq;
using System;
using UnityEngine;

namespace Echo
{
    public class GuideDataProvider : MonoBehaviour, IPlatformDataProvider
    {
        private JObject _parsedUserData;

        public event Action ContentLoaded;

        public EchoAppType GetAppType()
        {
            return EchoAppType.GUIDE;
        }

        public bool IsVRPlatform()
        {
            return false;
        }

        public SubscriptionTier GetSubscriptionTier()
        {
            return EchoApp.GetSubscriptionTier();
        }

        /// <summary>
        /// Returns null when no user is signed in. Otherwise it reuses the cached JSON while its
        /// "id" matches the current user's id. When another user signs in, the id differs, so the
        /// user is serialized again and the cache is replaced.
        /// </summary>
        public JObject GetUserData()
        {
            if (!EchoGuide.authentication.HasAuthenticatedUser)
            {
                return null;
            }

            UserInOrganization loggedInUser = EchoGuide.authentication.currentUser;

            if (_parsedUserData != null)
            {
                string id = _parsedUserData["id"]?.ToString();

                if (id == loggedInUser.id)
                {
                    return _parsedUserData;
                }
            }

            _parsedUserData = JObject.FromObject(loggedInUser);

            return _parsedUserData;
        }

        /// <summary>
        /// Subscribing in Start depends on EchoGuide's static event, which needs no instance, so it
        /// works even if Guide scenes load later.
        /// </summary>
        private void Start()
        {
            SharedCallbacks.AddCallbackProvider(this);
            EchoGuide.LoadedScenarioScenes += OnScenarioScenesLoaded;
        }

        private void OnScenarioScenesLoaded()
        {
            ContentLoaded?.Invoke();
        }
    }
}
