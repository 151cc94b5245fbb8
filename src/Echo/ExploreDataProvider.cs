/*
 * Supplies Explore's platform answers to shared code: the app type, VR or desktop, the
 * subscription tier, and the logged-in user's data. It also raises ContentLoaded each time Explore
 * reaches LOADED_SCENARIO.
 */
using Echo.Shared;
using Newtonsoft.Json.Linq;
using System;
using UnityEngine;

namespace Echo
{
    public class ExploreDataProvider : MonoBehaviour, IPlatformDataProvider
    {
        private JObject _parsedUserData;

        public event Action ContentLoaded;

        public EchoAppType GetAppType() => EchoAppType.EXPLORE;

        public bool IsVRPlatform()
        {
            return EchoExplore.CurrentExploreMode == ExploreMode.VR;
        }

        public SubscriptionTier GetSubscriptionTier()
        {
            return EchoApp.GetSubscriptionTier();
        }

        public JObject GetUserData()
        {
            if (!EchoExplore.authentication.HasAuthenticatedUser)
            {
                return null;
            }

            UserInOrganization currentUser = EchoExplore.authentication.currentUser;
            // The cached JSON is reused while its "id" matches the current user's id. A different
            // user causes it to be rebuilt from the user object.
            if (_parsedUserData != null && _parsedUserData["id"]?.ToString() == currentUser.id)
            {
                return _parsedUserData;
            }

            _parsedUserData = JObject.FromObject(currentUser);
            return _parsedUserData;
        }

        private void Start()
        {
            // The provider registers with the shared callbacks at Start and subscribes to state
            // changes there.
            SharedCallbacks.AddCallbackProvider(this);
            EchoExplore.ExploreStateChanged += OnExploreStateChanged;
        }

        private void OnExploreStateChanged(ExploreState newState)
        {
            if (newState == ExploreState.LOADED_SCENARIO)
            {
                ContentLoaded?.Invoke();
            }
        }
    }
}
