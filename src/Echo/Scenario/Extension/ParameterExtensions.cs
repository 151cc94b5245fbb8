/*
 * Connects scenario interactables to Photon networking. The activate variants add a PhotonView
 * with a newly allocated view ID and announce that ID through EchoNetwork, while the align
 * variants assign a view ID passed in. All four then name and initialize each synchronization
 * provider, add a matching Photon view component for transform and snap-zone providers, let the
 * PhotonView collect its observables, and register the extension with an OwnershipProvider. The
 * focus methods later move a view into or out of a scenario instance's interest group and switch
 * its synchronization on or off.
 */
using Echo.Networking;
using Photon.Pun;
using UnityEngine;

namespace Echo.Scenario.Extension {
    public static class ParameterExtensionExtensions {
        /// <summary>
        /// Called when the user focuses on the scenario this object is used in. Assigns the interest group and takes ownership if the PhotonView is found.
        /// </summary>
        /// <param name="interactable">The interactable component.</param>
        /// <param name="scenarioInstanceIndex">The index of the scenario instance the user has joined.</param>
        public static void OnScenarioFocusGained(this InteractableComponent interactable, int scenarioInstanceIndex) {
            // Only objects that already carry a PhotonView are affected; interactables without one
            // are left untouched.
            if (interactable.TryGetComponent(out PhotonView photonView)) {
                photonView.Synchronization = ViewSynchronization.UnreliableOnChange;
                // The interest group is the instance index plus one, so index 0 uses group 1 and
                // index 2 uses group 3, which keeps every instance apart from group 0, the value
                // OnScenarioFocusLost restores. An index of 255 wraps to 0 in the byte cast.
                photonView.Group = (byte)(scenarioInstanceIndex + 1);
                // Taking ownership on focus makes this client the one that sends the view's
                // updates from then on.
                photonView.TransferOwnership(PhotonNetwork.LocalPlayer);
            }
        }

        /// <summary>
        /// Called when the user loses focus on the scenario this object is used in. Turns off synchronization and resets the interest group if the PhotonView is found.
        /// </summary>
        /// <param name="interactable">The interactable component.</param>
        public static void OnScenarioFocusLost(this InteractableComponent interactable) {
            if (interactable.TryGetComponent(out PhotonView photonView)) {
                // Turning synchronization off stops serialized updates for the view, and group 0
                // takes it back out of the instance's interest group.
                photonView.Synchronization = ViewSynchronization.Off;
                photonView.Group = 0;
            }
        }

        /// <summary>
        /// Activates the network extension on an interactable component. Attaches a PhotonView to the object and initializes the synchronization providers.
        /// </summary>
        public static void ActivateNetworkExtension(this InteractableComponent interactable, ScenarioLoadContext loadContext) {
            // The extension is looked up on the interactable itself; the overload that takes a
            // parameter looks it up on the parameter instead.
            NetworkExtension networkExtension = interactable.GetComponent<NetworkExtension>();

            if (networkExtension == null) {
                // A missing extension is logged as an error, and the method returns before any
                // networking component is added.
                Debug.LogError($"Component {interactable.name} should have a {nameof(NetworkExtension)} component attached to it but it does not.");

                return;
            }

            // With no synchronization providers there is nothing to sync, so no PhotonView, view
            // ID or ownership provider is created.
            if (networkExtension.SynchronizationProviders.Length <= 0) {
                return;
            }

            // An existing PhotonView is reused as it is, so a repeated call neither allocates
            // another view ID nor raises the announcement again.
            if (!interactable.TryGetComponent(out PhotonView photonView)) {
                photonView = interactable.gameObject.AddComponent<PhotonView>();
                // The view ID has to be allocated before it is sent below, because other clients
                // receive only this number.
                PhotonNetwork.AllocateViewID(photonView);

                // Takeover lets any client claim the view without the current owner's approval.
                photonView.OwnershipTransfer = OwnershipOption.Takeover;
                // An empty title is sent because this overload has no parameter. The parameter
                // overload sends the base instance's Title with the same identifier and view ID.
                Networking.EchoNetwork.RaiseParameterNetworkExtension(interactable.Instance.InteractableIdentifier, string.Empty, photonView.ViewID);
            }

            foreach (NetworkSynchronizationProvider provider in networkExtension.SynchronizationProviders) {
                // A provider identifier joins the interactable identifier and the provider's
                // GameObject name with a dash, so "door" and "Handle" give "door-Handle".
                // NetworkExtension.GetSynchronizationProvider later matches on exactly this string
                // and returns the first match it finds.
                string providerIdentifier = interactable.Instance.InteractableIdentifier + "-" + provider.name;
                
                provider.Initialize(loadContext, networkExtension, providerIdentifier);

                // Transform and snap-zone providers each get their own Photon view component,
                // while any other provider type is only initialized.
                if (provider is TransformSynchronizationProvider transformProvider) {
                    AddTransformSynchronization(transformProvider);
                }
                else if(provider is SnapZoneSynchronizationProvider snapZoneProvider) {
                    AddSnapZoneSynchronization(snapZoneProvider);
                }
            }

            // FindObservables(true) rescans the object for observable components, so the Photon
            // views added in the loop are included.
            photonView.FindObservables(true);

            // One OwnershipProvider per interactable is shared by all of its extensions. It is
            // created and initialized only once, and every call adds its own extension to it.
            if(!interactable.TryGetComponent<OwnershipProvider>(out var ownershipProvider)) {
                ownershipProvider = interactable.gameObject.AddComponent<OwnershipProvider>();
                ownershipProvider.Initialize(loadContext);
            }
            
            ownershipProvider.AddNetworkExtension(networkExtension);
        }

        /// <summary>
        /// Activates the network extension on an interactable component. Attaches a PhotonView to the object and initializes the synchronization providers.
        /// </summary>
        public static void ActivateNetworkExtension(this InteractableComponent interactable, ParameterComponentBase parameter, ScenarioLoadContext loadContext) {
            // This overload follows the same steps as the one above, except that the extension
            // comes from the parameter component and the announcement carries its base instance's
            // Title.
            NetworkExtension networkExtension = parameter.GetComponent<NetworkExtension>();

            if (networkExtension == null) {
                Debug.LogError($"Component {parameter.name} should have a {nameof(NetworkExtension)} component attached to it but it does not.");

                return;
            }

            if (networkExtension.SynchronizationProviders.Length <= 0) {
                return;
            }

            // The PhotonView still goes on the interactable, so several parameters of one
            // interactable share a single view, and only the first call announces a view ID.
            if (!interactable.TryGetComponent(out PhotonView photonView)) {
                photonView = interactable.gameObject.AddComponent<PhotonView>();
                PhotonNetwork.AllocateViewID(photonView);

                photonView.OwnershipTransfer = OwnershipOption.Takeover;
                string entryTitle = parameter.GetBaseInstance().Title;
                Networking.EchoNetwork.RaiseParameterNetworkExtension(interactable.Instance.InteractableIdentifier, entryTitle, photonView.ViewID);
            }

            foreach (NetworkSynchronizationProvider provider in networkExtension.SynchronizationProviders) {
                string providerIdentifier = interactable.Instance.InteractableIdentifier + "-" + provider.name;

                provider.Initialize(loadContext, networkExtension, providerIdentifier);

                if (provider is TransformSynchronizationProvider transformProvider) {
                    AddTransformSynchronization(transformProvider);
                }
                else if(provider is SnapZoneSynchronizationProvider snapZoneProvider) {
                    AddSnapZoneSynchronization(snapZoneProvider);
                }
            }

            photonView.FindObservables(true);

            if(!interactable.TryGetComponent<OwnershipProvider>(out var ownershipProvider)) {
                ownershipProvider = interactable.gameObject.AddComponent<OwnershipProvider>();
                ownershipProvider.Initialize(loadContext);
            }
            
            ownershipProvider.AddNetworkExtension(networkExtension);
        }

        /// <summary>
        /// Aligns the network extension on an interactable component with a given view id. Attaches a PhotonView to the object and initializes the synchronization providers.
        /// </summary>
        public static void AlignNetworkExtension(this InteractableComponent interactable, int viewId, ScenarioLoadContext loadContext) {
            // This mirrors ActivateNetworkExtension for a view ID that is supplied instead of
            // allocated, so nothing is allocated or raised here.
            NetworkExtension networkExtension = interactable.GetComponent<NetworkExtension>();

            if (networkExtension == null) {
                Debug.LogError($"Component {interactable.name} should have a {nameof(NetworkExtension)} component attached to it but it does not.");

                return;
            }

            if (networkExtension.SynchronizationProviders.Length <= 0) {
                return;
            }

            if (!interactable.TryGetComponent(out PhotonView photonView)) {
                photonView = interactable.gameObject.AddComponent<PhotonView>();
                // The supplied ID must equal the ID the same object carries on other clients, or
                // Photon cannot pair the views.
                photonView.ViewID = viewId;

                photonView.OwnershipTransfer = OwnershipOption.Takeover;

                // In individual play mode the view's synchronization is turned off so the object's
                // state stays local; this happens only when the PhotonView is created here.
                if (loadContext.playMode == ScenarioPlayMode.INDIVIDUAL) {
                    photonView.Synchronization = ViewSynchronization.Off;
                }
            }

            foreach (NetworkSynchronizationProvider provider in networkExtension.SynchronizationProviders) {
                string providerIdentifier = interactable.Instance.InteractableIdentifier + "-" + provider.name;
                
                provider.Initialize(loadContext, networkExtension, providerIdentifier);

                if (provider is TransformSynchronizationProvider transformProvider) {
                    AddTransformSynchronization(transformProvider);
                }
                else if(provider is SnapZoneSynchronizationProvider snapZoneProvider) {
                    AddSnapZoneSynchronization(snapZoneProvider);
                }
            }

            photonView.FindObservables(true);

            if(!interactable.TryGetComponent<OwnershipProvider>(out var ownershipProvider)) {
                ownershipProvider = interactable.gameObject.AddComponent<OwnershipProvider>();
                ownershipProvider.Initialize(loadContext);
            }
            
            ownershipProvider.AddNetworkExtension(networkExtension);
        }

        /// <summary>
        /// Aligns the network extension on an interactable component with a given view id. Attaches a PhotonView to the object and initializes the synchronization providers.
        /// </summary>
        public static void AlignNetworkExtension(this InteractableComponent interactable, ParameterComponentBase parameter, int viewId, ScenarioLoadContext loadContext) {
            // This is the parameter variant of the align path and differs from the overload above
            // only in taking the extension from the parameter.
            NetworkExtension networkExtension = parameter.GetComponent<NetworkExtension>();

            if (networkExtension == null) {
                Debug.LogError($"Component {parameter.name} should have a {nameof(NetworkExtension)} component attached to it but it does not.");

                return;
            }

            if (networkExtension.SynchronizationProviders.Length <= 0) {
                return;
            }

            if (!interactable.TryGetComponent(out PhotonView photonView)) {
                photonView = interactable.gameObject.AddComponent<PhotonView>();
                photonView.ViewID = viewId;

                photonView.OwnershipTransfer = OwnershipOption.Takeover;

                if (loadContext.playMode == ScenarioPlayMode.INDIVIDUAL) {
                    photonView.Synchronization = ViewSynchronization.Off;
                }
            }

            foreach (NetworkSynchronizationProvider provider in networkExtension.SynchronizationProviders) {
                string providerIdentifier = interactable.Instance.InteractableIdentifier + "-" + provider.name;
                
                provider.Initialize(loadContext, networkExtension, providerIdentifier);

                if (provider is TransformSynchronizationProvider transformProvider) {
                    AddTransformSynchronization(transformProvider);
                }
                else if(provider is SnapZoneSynchronizationProvider snapZoneProvider) {
                    AddSnapZoneSynchronization(snapZoneProvider);
                }
            }

            photonView.FindObservables(true);

            if(!interactable.TryGetComponent<OwnershipProvider>(out var ownershipProvider)) {
                ownershipProvider = interactable.gameObject.AddComponent<OwnershipProvider>();
                ownershipProvider.Initialize(loadContext);
            }
            
            ownershipProvider.AddNetworkExtension(networkExtension);
        }

        /// <summary>
        /// Each flag of the provider's synchronization type is copied onto the transform view, so
        /// POSITION | ROTATION syncs position and rotation but not scale. UseLocal follows the
        /// provider's local-position setting, and the view is added to the provider's own
        /// GameObject.
        /// </summary>
        private static void AddTransformSynchronization(TransformSynchronizationProvider provider) {
            TransformSynchronizationType synchronizationType = provider.SynchronizationType;
            PhotonCustomTransformView customTransformView = provider.gameObject.AddComponent<PhotonCustomTransformView>();
            customTransformView.SynchronizePosition = synchronizationType.HasFlag(TransformSynchronizationType.POSITION);
            customTransformView.SynchronizeRotation = synchronizationType.HasFlag(TransformSynchronizationType.ROTATION);
            customTransformView.SynchronizeScale = synchronizationType.HasFlag(TransformSynchronizationType.SCALE);
            customTransformView.UseLocal = provider.SynchronizeLocalPosition;
        }

        /// <summary>
        /// The snap zone view is added to the provider's GameObject and given the provider it
        /// reports for.
        /// </summary>
        private static void AddSnapZoneSynchronization(SnapZoneSynchronizationProvider provider) {
            PhotonSnapZoneView customSnapZoneView = provider.gameObject.AddComponent<PhotonSnapZoneView>();
            customSnapZoneView.Initialize(provider);
        }
    }
}
