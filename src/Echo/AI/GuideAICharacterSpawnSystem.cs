/*
 * Spawns a scenario's AI characters over the Photon network for the Guide, and destroys them when
 * returning to the lobby. After the scenario scenes load, each character gets an allocated spawn
 * point and the online prefab. Its character data, session data and assistant conversation are
 * sent as encrypted JSON strings in the instantiation data. The new object's view ID is then
 * passed to EchoNetwork.
 */
using System.Collections.Generic;
using Echo.Networking;
using Echo.Scenario;
using Echo.Shared;
using Echo.Shared.Api;
using Photon.Pun;
using UnityEngine;

namespace Echo.AI
{
    public class GuideAICharacterSpawnSystem : AICharacterSpawnSystem
    {
        // The AI characters instantiated over the network for the Guide lobby.
        private GameObject[] _networkedAICharacterInstances;

        protected override void Start()
        {
            base.Start();

            EchoGuide.LoadedScenarioScenes += OnLoadedScenarioScenes;
            EchoGuide.ReturningToLobby += OnReturningToLobby;
        }

        private void OnDestroy()
        {
            EchoGuide.LoadedScenarioScenes -= OnLoadedScenarioScenes;
            EchoGuide.ReturningToLobby -= OnReturningToLobby;
        }


        private void OnReturningToLobby()
        {
            // Null when the last scenario spawned nothing or the instances were already destroyed.
            if (_networkedAICharacterInstances == null)
            {
                return;
            }

            // Destroy any characters in the scene (if they exist)
            foreach (var characterInstance in _networkedAICharacterInstances)
            {
                // PhotonNetwork.Destroy removes the networked object across the room, unlike the
                // local Destroy used by the Explore system.
                PhotonNetwork.Destroy(characterInstance);
            }

            _networkedAICharacterInstances = null;
        }

        private void OnLoadedScenarioScenes()
        {
            if (!EchoApp.CanUseAIFeatures())
            {
                return;
            }

            List<AICharacterData> aiCharacters = EchoGuide.scenario.SelectedScenario.scenarioContent.aiCharacters;
            if (aiCharacters.IsNullOrEmpty())
            {
                return; // No AI characters
            }

            _networkedAICharacterInstances = new GameObject[aiCharacters.Count];

            for (var i = 0; i < aiCharacters.Count; ++i)
            {
                AICharacterData aiCharacter = aiCharacters[i];

                Vector3 position = Vector3.zero;
                Quaternion rotation = Quaternion.identity;

                AICharacterSpawnPoint spawnPoint = TakeAvailableSpawnPointForCharacter(aiCharacter);
                if (spawnPoint != null)
                {
                    spawnPoint.transform.GetPositionAndRotation(out position, out rotation);
                }

                var agent = EchoGuide.ai.GetLoadedAssistantByCharacterId(aiCharacter.characterIdentifier);
                AICharacterSessionData personalityData = EchoGuide.ai.GetLoadedSessionDataByCharacterId(aiCharacter.characterIdentifier);

                // Formatting.None keeps the JSON compact, because these strings travel in the
                // network instantiation data.
                var agentJson = Newtonsoft.Json.JsonConvert.SerializeObject(aiCharacter, Newtonsoft.Json.Formatting.None);
                var personalityJson = Newtonsoft.Json.JsonConvert.SerializeObject(personalityData, Newtonsoft.Json.Formatting.None);
                var conversationJson = agent.AsCompactJson();

                // The order of these entries is what readers of the instantiation data rely on:
                // character data, then session data, then conversation.
                var prefabData = new object[]
                {
                    agentJson.EncryptString(),
                    personalityJson.EncryptString(),
                    conversationJson.EncryptString()
                };

                // false selects the online prefab, and PhotonNetwork.Instantiate looks the prefab
                // up by this name.
                var prefabName = GetPrefabNameForCharacter(aiCharacter.characterContent.type, false);
                if (prefabName == null)
                {
                    Debug.LogError($"Missing prefab for AI character type {aiCharacter.characterContent.type}");
                    continue;
                }
                // Each instance is stored at its character's index so OnReturningToLobby can
                // destroy it over the network.
                var aiCharacterObject = PhotonNetwork.Instantiate(prefabName, position, rotation, data: prefabData);
                _networkedAICharacterInstances[i] = aiCharacterObject;

                PhotonView view = aiCharacterObject.GetComponent<PhotonView>();
                EchoNetwork.RaiseInstantiation(view.ViewID);

            }
        }
    }
}
