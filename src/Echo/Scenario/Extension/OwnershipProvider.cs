using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;

using UnityEngine;

namespace Echo.Scenario.Extension
{
    public class OwnershipProvider : MonoBehaviour, IOnPhotonViewOwnerChange
    {
        private const int OPERATOR_ACTOR_NUMBER = 1;
        
        private ScenarioLoadContext _loadContext;
        
        private PhotonView _photonView;
        
        private bool _isDoingTakeOver;

        private readonly List<NetworkExtension> _runtimeExtensions = new List<NetworkExtension>();

        #region UNITY EVENTS

        private void Awake()
        {
            _photonView = GetComponent<PhotonView>();
            
            _photonView.AddCallback<IOnPhotonViewOwnerChange>(this);
        }
        
        #endregion
        
        #region INITIALIZE

        /// <summary>
        /// Initializes the ownership provider in the context of a photon view.
        /// </summary>
        /// <param name="loadContext">The load context of the scenario this ownership provider is used in.</param>
        public void Initialize(ScenarioLoadContext loadContext)
        {
            _loadContext = loadContext;
        }

        #endregion
        
        /// <summary>
        /// Adds a network extension that should interact with the ownership operator with ownership requests.
        /// </summary>
        /// <param name="extension">The network extension to add.</param>
        public void AddNetworkExtension(NetworkExtension extension)
        {
            _runtimeExtensions.Add(extension);
            
            InitializeNetworkExtension(extension);
        }

        private void InitializeNetworkExtension(NetworkExtension extension)
        {
            // if the owner is not the master client they need to listen for ownership transfer events
            if (!PhotonNetwork.IsMasterClient)
            {
                ListenForOwnershipEvents(extension);
            }
            
            SetDefaultOwnershipState(extension);
        }

        private void ListenForOwnershipEvents(NetworkExtension extension)
        {
            foreach (ParameterOwnershipProvider ownershipProvider in extension.OwnershipProviders)
            {
                ownershipProvider.WantsToGetOwnership += OnOwnershipRequested;
                ownershipProvider.WantsToRelinquishOwnership += OnOwnershipRelinquished;
            }
        }
        
        /// <summary>
        /// Because we instantiate the runtime extension on the main thread, we can't rely on the photon view ownership events
        /// to set the initial state of the network extension. Therefore, we need to set the initial state manually.
        /// </summary>
        private void SetDefaultOwnershipState(NetworkExtension extension) 
        {
            // the master client is always assigned ownership of the object until the scenario starts
            if (_photonView.OwnerActorNr == OPERATOR_ACTOR_NUMBER)
            {
                if (_photonView.AmOwner)
                {
                    // if am owner and am valid then set the provider to local control
                    foreach (NetworkSynchronizationProvider synchronizationProvider in extension.SynchronizationProviders)
                    {
                        synchronizationProvider.OnOwnershipUnavailable();
                    }
                }
                else
                {
                    // if am owner and am not valid then set the provider to remote control
                    foreach (NetworkSynchronizationProvider synchronizationProvider in extension.SynchronizationProviders)
                    {
                        synchronizationProvider.OnOwnershipAvailable();
                    }
                }
            }
            else
            {
                // if not owner then set the provider to remote control
                if (_photonView.AmOwner)
                {
                    // this state should not be possible to reach, but it is here for completeness
                    return;
                }
                
                foreach (NetworkSynchronizationProvider synchronizationProvider in extension.SynchronizationProviders)
                {
                    synchronizationProvider.OnOwnershipUnavailable();
                }
            }
        }
        
        #region OWNERSHIP MANAGEMENT
        
        /// <summary>
        /// Event fired when this extension host wants to get ownership of managed network objects.
        /// </summary>
        private void OnOwnershipRequested()
        {
            if (_isDoingTakeOver)
            {
                Debug.Log("Made ownership request while one already in progress.");
                return;
            }

            int userId = PhotonNetwork.LocalPlayer.ActorNumber;

            if (_photonView.OwnerActorNr == userId)
            {
                Debug.Log("Made ownership request while already owner.");
                return;
            }

            if (_photonView.OwnerActorNr != OPERATOR_ACTOR_NUMBER)
            {
                Debug.Log("Can only take ownership from guide.");
                return;
            }

            Debug.Log($"Taking ownership of {name}.");
            
            _isDoingTakeOver = true;
            
            _photonView.TransferOwnership(userId);
        }
        
        /// <summary>
        /// Event fired when this extension host wants to relinquish ownership of managed network objects.
        /// </summary>
        private void OnOwnershipRelinquished()
        {
            if(_isDoingTakeOver)
            {
                Debug.Log("Made ownership relinquish request while takeover in progress.");
                return;
            }
            
            if (!_photonView.AmOwner)
            {
                Debug.Log("Made ownership relinquish request while not owner.");
                return;
            }

            Debug.Log($"Relinquishing ownership of {name}.");
            
            _photonView.TransferOwnership(OPERATOR_ACTOR_NUMBER);
        }
        
        #endregion
        
        #region RPC CALLBACKS

        public void OnOwnerChange(Player newOwner, Player previousOwner)
        {
            if (newOwner.IsMasterClient)
            {
                OnOperatorGainedOwnership(newOwner);
                return;
            }
            
            OnParticipantGainedOwnership(newOwner);
        }

        private void OnOperatorGainedOwnership(Player scenarioOperator)
        {
            // if the master client is live this means that it is leaving the scenario
            if (scenarioOperator.IsLocal)
            {
                return;
            }

            foreach (NetworkExtension extension in _runtimeExtensions)
            {
                // if the owner is not valid then set the provider to remote control
                foreach (NetworkSynchronizationProvider synchronizationProvider in extension.SynchronizationProviders)
                {
                    synchronizationProvider.OnOwnershipAvailable();
                }
            }
        }

        private void OnParticipantGainedOwnership(Player participant)
        {
            switch (_loadContext.playMode)
            {
                default:
                    return;
                case ScenarioPlayMode.GROUP:
                    OnParticipantGainedOwnershipInGroupPlayMode(participant);
                    return;
                
                case ScenarioPlayMode.INDIVIDUAL:
                    OnParticipantGainedOwnershipInIndividualPlayMode(participant);
                    return;
                
                case ScenarioPlayMode.DEBUG:
                    OnParticipantGainedOwnershipInGroupPlayMode(participant);
                    return;
                
                case ScenarioPlayMode.LOCAL:
                    return;
            }
        }

        private void OnParticipantGainedOwnershipInIndividualPlayMode(Player participant)
        {
            if (!participant.IsLocal)
            {
                return;
            }
            
            _isDoingTakeOver = false;
            
            StartCoroutine(SendUnreliableForOneIntervalRoutine());
        }

        /// <summary>
        /// Acts on the update of object ownership.
        /// </summary>
        /// <param name="participant">The player instance that now owns this object.</param>
        private void OnParticipantGainedOwnershipInGroupPlayMode(Player participant)
        {
            if (participant.IsLocal)
            {
               _isDoingTakeOver = false;

               Debug.Log($"Took ownership of {name}.");              
            }
            else
            {
                foreach (NetworkExtension extension in _runtimeExtensions)
                {
                    // if the owner is not valid then set the provider to remote control
                    foreach (NetworkSynchronizationProvider synchronizationProvider in extension.SynchronizationProviders)
                    {
                        synchronizationProvider.OnOwnershipUnavailable();
                    }
                }
            }
        }
        
        private IEnumerator SendUnreliableForOneIntervalRoutine()
        {
            float sendInterval = 1f / PhotonNetwork.SendRate;
            
            _photonView.Synchronization = ViewSynchronization.Unreliable;
            
            yield return new WaitForSeconds(sendInterval);
            yield return new WaitForEndOfFrame();
            
            _photonView.Synchronization = ViewSynchronization.UnreliableOnChange;
        }
        
        #endregion
    }
}
