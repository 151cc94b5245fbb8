/*
 * Sends the scenario-session network events: each method raises one Photon event through
 * PhotonNetwork.RaiseEvent, and every send uses reliable delivery. Payloads take one of a few
 * shapes: positional object arrays, JSON strings, UTF-8 JSON bytes, a raw value, or null.
 * Receivers must decode each shape and element order to match. Targeting differs by method. Most
 * use the default options. Some broadcast to all clients including the sender, some reach only the
 * other clients, one sends per actor, one is stored in the room cache, and the completion or ready
 * signals go only to the master client.
 */
using System.Collections.Generic;
using System.Text;
using Echo.Networking.Events;
using Echo.Platform.Systems;
using Echo.Scenario;
using Echo.Scenario.Extension;
using Echo.Shared;
using Echo.Shared.AI;
using ExitGames.Client.Photon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Echo.Networking
{
    public static class EchoNetwork
    {
        /// <summary>
        /// Group mode sends one broadcast with a fixed scenario instance index of 0, so every
        /// receiver joins the same scenario instance.
        /// </summary>
        public static void RaiseInitializationEventForGroupPlayMode(InteractableComponent[] scenarioComponents,
            int interactablesInScene, ScenarioLoadContext loadContext)
        {
            string[] interactableGuids = InteractableUtility.Guids(scenarioComponents);
            // Only a positive count requests creation; zero or a negative count sends false.
            bool shouldCreateInteractables = interactablesInScene > 0;
            string contextData = JsonConvert.SerializeObject(loadContext);
            // Receivers read this array by position: GUIDs, instance index, creation flag, JSON
            // load context. The individual-mode variant uses the same layout, so the two must
            // change together.
            object[] objectsToSend = { interactableGuids, 0, shouldCreateInteractables, contextData };
            
            PhotonNetwork.RaiseEvent((byte)EventCode.Initialize, objectsToSend, RaiseEventOptions.Default, SendOptions.SendReliable);
        }

        /// <summary>
        /// Sends one targeted Initialize event per dictionary entry, where the key is an actor
        /// number and the value is that actor's scenario instance index. For example, {3: 0, 5: 1}
        /// sends index 0 to actor 3 and index 1 to actor 5. An empty dictionary sends nothing.
        /// </summary>
        public static void RaiseInitializationEventForIndividualPlayMode(InteractableComponent[] scenarioComponents,
            int interactablesInScene, Dictionary<int, int> scenarioInstanceIndices, ScenarioLoadContext loadContext)
        {
            // The GUIDs, creation flag and serialized context are computed once and shared by
            // every per-actor send; only the index slot differs.
            string[] interactableGuids = InteractableUtility.Guids(scenarioComponents);
            bool shouldCreateInteractables = interactablesInScene > 0;
            string contextData = JsonConvert.SerializeObject(loadContext);

            foreach ((int actorNumber, int scenarioInstanceIndex) in scenarioInstanceIndices)
            {
                object[] objectsToSend = { interactableGuids, scenarioInstanceIndex, shouldCreateInteractables, contextData };
                // TargetActors limits delivery to this single actor, so each player receives only
                // their own instance index.
                RaiseEventOptions raiseEventOptions = new RaiseEventOptions { TargetActors = new[] { actorNumber } };
                PhotonNetwork.RaiseEvent((byte)EventCode.Initialize, objectsToSend, raiseEventOptions, SendOptions.SendReliable);
            }
        }

        /// <summary>
        /// Raises scenario initializing.
        /// </summary>
        /// <param name="relations">Relations sent to all users.</param>
        public static void RaiseScenarioInitializing(RelationData[] relations)
        {
            string relationString = JsonConvert.SerializeObject(relations);
            // Relations travel as UTF-8 bytes of the JSON text rather than as a string, so
            // receivers must decode the bytes before deserializing.
            byte[] contentInformation = Encoding.UTF8.GetBytes(relationString);

            PhotonNetwork.RaiseEvent((byte)EventCode.ScenarioInitializing, contentInformation, RaiseEventOptions.Default,
                SendOptions.SendReliable);
        }

        /// <summary>
        /// Raises the event that starts the scenario runtime process.
        /// </summary>
        public static void RaiseStartingScenario()
        {
            PhotonNetwork.RaiseEvent((byte)EventCode.StartScenarioRuntimeProcess, null,
                RaiseEventOptions.Default,
                SendOptions.SendReliable);
        }

        /// <summary>
        /// Raises scenario event for start scenario.
        /// </summary>
        public static void RaiseStartedScenario()
        {
            byte subCode = (byte)EventCode.StartScenario;
            // PhotonNetwork.Time is the room's synchronized clock. Sending it lets receivers
            // compare it with their own PhotonNetwork.Time to learn when the start was issued.
            double timeToStart = PhotonNetwork.Time;

            PhotonNetwork.RaiseEvent(subCode, timeToStart, RaiseEventOptions.Default,
                SendOptions.SendReliable);
        }

        public static void PauseScenario()
        {
            PhotonNetwork.RaiseEvent((byte)EventCode.PauseScenario,
                null,
                RaiseEventOptions.Default,
                SendOptions.SendReliable);
        }

        public static void ContinueScenario()
        {
            PhotonNetwork.RaiseEvent((byte)EventCode.ContinueScenario,
                null,
                RaiseEventOptions.Default,
                SendOptions.SendReliable);
        }

        /// <summary>
        /// Raises the stop scenario event.
        /// </summary>
        public static void StopScenario()
        {
            PhotonNetwork.RaiseEvent((byte)EventCode.StopScenario,
                null, RaiseEventOptions.Default,
                SendOptions.SendReliable);
        }

        /// <summary>
        /// Raises scenario changes.
        /// </summary>
        /// <param name="changes">Serialized changes.</param>
        public static void RaiseScenarioChanged(byte[] changes)
        {
            byte subCode = (byte)EventCode.ProcessScenarioChanges;
            double timeToStart = PhotonNetwork.Time;
            // Index 0 holds the send timestamp from the synchronized clock and index 1 holds the
            // serialized change bytes, passed through unchanged.
            object[] args = new object[] { timeToStart, changes };

            PhotonNetwork.RaiseEvent(subCode, args, RaiseEventOptions.Default, 
               SendOptions.SendReliable);
        }

        public static void RaiseReloadedScenario()
        {
            PhotonNetwork.RaiseEvent((byte)EventCode.ReloadedToScene, null, RaiseEventOptions.Default,
                SendOptions.SendReliable);
        }

        public static void RequestScenarioReload(ScenarioReloadType reloadType)
        {
            const byte subCode = (byte)EventCode.RequestScenarioReload;
            // The reload type itself is the whole event content, with no wrapping array.
            PhotonNetwork.RaiseEvent(subCode, reloadType, RaiseEventOptions.Default, SendOptions.SendReliable);
        }

        public static void RaiseInstantiation(int viewId)
        {
            const byte subCode = (byte)EventCode.Instantiate;
            // The view ID is wrapped in a one-element array, so receivers read an int array rather
            // than a single int.
            int[] viewIds = {viewId};

            // ReceiverGroup.All delivers to the sender as well. AddToRoomCache keeps the event in
            // the room cache, so players who join later also receive it.
            RaiseEventOptions raiseEventOptions = new RaiseEventOptions
            {
                Receivers = ReceiverGroup.All,
                CachingOption = EventCaching.AddToRoomCache
            };

            PhotonNetwork.RaiseEvent(subCode, viewIds, raiseEventOptions, SendOptions.SendReliable);
        }

        public static void RaiseParameterNetworkExtension(string interactableIdentifier, string parameterTitle, int viewId)
        {
            byte subCode = (byte)EventCode.NetworkExtensionParameter;
            // Positional payload: interactable identifier, parameter title, view ID.
            object[] eventInfo = { interactableIdentifier, parameterTitle, viewId };

            PhotonNetwork.RaiseEvent(subCode, eventInfo, RaiseEventOptions.Default, SendOptions.SendReliable);
        }
        
        /// <summary>
        /// Builds an array with the update kind at index 0 and the data items shifted up by one.
        /// Two data items a and b produce [update, a, b]. Empty data produces a one-element array
        /// holding just the update kind.
        /// </summary>
        public static void RaiseParameterNetworkExtensionUpdate(NetworkExtensionUpdate update, params object[] data)
        {
            byte subCode = (byte)EventCode.ParameterNetworkExtensionUpdate;
            object[] eventInfo = new object[data.Length + 1];
            eventInfo[0] = update;

            for (int i = 0; i < data.Length; i++)
            {
                eventInfo[i + 1] = data[i];
            }

            PhotonNetwork.RaiseEvent(subCode, eventInfo, RaiseEventOptions.Default, SendOptions.SendReliable);
        }

        public static void RaiseScenarioInstanceChange(int newScenarioInstanceIndex, int previousScenarioInstanceIndex)
        {
            const byte subCode = (byte)EventCode.Change;
            object[] eventInfo = { newScenarioInstanceIndex, previousScenarioInstanceIndex };

            PhotonNetwork.RaiseEvent(subCode, eventInfo, RaiseEventOptions.Default, SendOptions.SendReliable);
        }

        public static void RaiseChatMessage(string messageInfoJson)
        {
            const byte subCode = (byte)EventCode.SendChatMessage;
            var raiseEventOptions = RaiseEventOptions.Default;
            // Like the relations event, the chat JSON is sent as UTF-8 bytes rather than as a
            // string.
            var eventInfo = Encoding.UTF8.GetBytes(messageInfoJson);
            
            PhotonNetwork.RaiseEvent(subCode, eventInfo, raiseEventOptions, SendOptions.SendReliable);
        }

        public static void PrepareScenario(ScenarioLoadInfo loadInfo)
        {
            const byte subCode = (byte)EventCode.PrepareScenario;
            // ReceiverGroup.Others excludes the sending client, so the sender must prepare its own
            // side locally.
            var raiseEventOptions = new RaiseEventOptions
            {
                Receivers = ReceiverGroup.Others
            };

            // The load info is sent as a JSON string; receivers deserialize it back into a
            // ScenarioLoadInfo.
            string loadInfoString = JsonConvert.SerializeObject(loadInfo);
                
            PhotonNetwork.RaiseEvent(subCode, loadInfoString, raiseEventOptions, SendOptions.SendReliable);
        }

        public static void ReturnToLobby()
        {
            const byte subCode = (byte)EventCode.ReturnToLobby;
            // ReceiverGroup.All includes the sender, so the raising client handles its own return
            // to the lobby through the same event path.
            var raiseEventOptions = new RaiseEventOptions
            {
                Receivers = ReceiverGroup.All
            };
            
            PhotonNetwork.RaiseEvent(subCode, null, raiseEventOptions, SendOptions.SendReliable);
        }

        public static void StartScenarioSceneLoad()
        {
            const byte subCode = (byte)EventCode.StartScenarioSceneLoad;
            // Others only: the sending client is not told to start the scene load by this event.
            var raiseEventOptions = new RaiseEventOptions
            {
                Receivers = ReceiverGroup.Others
            };
            
            PhotonNetwork.RaiseEvent(subCode, null, raiseEventOptions, SendOptions.SendReliable);
        }
        
        public static void RaiseCompletedScenarioPreparationProcessForExplore()
        {
            const byte subCode = (byte)EventCode.CompletedScenarioPreparationProcessForExplore;
            // Only the master client receives this. These explore-mode progress signals carry no
            // payload; the event code alone identifies the step.
            var raiseEventOptions = new RaiseEventOptions
            {
                Receivers = ReceiverGroup.MasterClient
            };
            
            PhotonNetwork.RaiseEvent(subCode, null, raiseEventOptions, SendOptions.SendReliable);
        }

        public static void RaiseScenarioLoadedForExplore()
        {
            const byte subCode = (byte)EventCode.ScenarioLoadedForExplore;
            // Master client only, with no payload.
            var raiseEventOptions = new RaiseEventOptions
            {
                Receivers = ReceiverGroup.MasterClient
            };
            
            PhotonNetwork.RaiseEvent(subCode, null, raiseEventOptions, SendOptions.SendReliable);
        }

        public static void RaiseLobbyLoadedForExplore()
        {
            const byte subCode = (byte)EventCode.LobbyLoadedForExplore;
            // Master client only, with no payload.
            var raiseEventOptions = new RaiseEventOptions
            {
                Receivers = ReceiverGroup.MasterClient
            };
            
            PhotonNetwork.RaiseEvent(subCode, null, raiseEventOptions, SendOptions.SendReliable);
        }
        
        public static void RaiseScenarioInitialized()
        {
            const byte subCode = (byte)EventCode.ScenarioInitialized;
            // Master client only, with no payload.
            var raiseEventOptions = new RaiseEventOptions
            {
                Receivers = ReceiverGroup.MasterClient
            };
            
            PhotonNetwork.RaiseEvent(subCode, null, raiseEventOptions, SendOptions.SendReliable);
        }

        public static void RaiseSynchronizationReady()
        {
            const byte subCode = (byte)EventCode.SynchronizationReady;
            // Master client only, with no payload.
            RaiseEventOptions raiseEventOptions = new RaiseEventOptions
            {
                Receivers = ReceiverGroup.MasterClient
            };

            PhotonNetwork.RaiseEvent(subCode, null, raiseEventOptions, SendOptions.SendReliable);
        }
        
        public static void RaisePresentationViewerUpdate(AIPresentationViewerState state)
        {
            const byte subCode = (byte)EventCode.PresentationViewerUpdate;
            // The viewer state is sent as a JSON string of the whole AIPresentationViewerState.
            var serializedState = JsonConvert.SerializeObject(state);
            
            PhotonNetwork.RaiseEvent(subCode, serializedState, RaiseEventOptions.Default, SendOptions.SendReliable);
        }

        /// <summary>
        /// Raises a parameter update request to all users.
        /// </summary>
        /// <param name="change">Parameter change.</param>
        public static void RequestParameterUpdate(JObject change)
        {
            const byte subCode = (byte)EventCode.ParameterUpdateInput;
            // Formatting.None produces compact single-line JSON, which keeps the reliable payload
            // small.
            string serializedObject = change.ToString(Formatting.None);

            PhotonNetwork.RaiseEvent(subCode, serializedObject, RaiseEventOptions.Default, SendOptions.SendReliable);
        }

        public static void RequestParameterUpdateCancel(JObject change)
        {
            const byte subCode = (byte)EventCode.ParameterUpdateCancelInput;
            // Same compact-JSON shape as the update request, under a separate event code.
            string serializedObject = change.ToString(Formatting.None);

            PhotonNetwork.RaiseEvent(subCode, serializedObject, RaiseEventOptions.Default, SendOptions.SendReliable);
        }
        
        public static void RaiseUserUploadedImageUpdate(string[] filePaths)
        {
            const byte subCode = (byte)EventCode.UserUploadedImageUpdate;
            // File paths are sent as a JSON array string, not as a raw string array.
            string serializedData = JsonConvert.SerializeObject(filePaths);
            
            PhotonNetwork.RaiseEvent(subCode, serializedData, RaiseEventOptions.Default, SendOptions.SendReliable);
        }
    }
}
