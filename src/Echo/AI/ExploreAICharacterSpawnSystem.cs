/*
 * Spawns a scenario's AI characters as local objects in an individual Explore session, and
 * destroys them when the lobby loads again. The Explore state event drives it. LOADED_SCENARIO
 * creates one object per character at an allocated spawn point and hands it the loaded assistant
 * and session data. For conversational scenarios it also adjusts the agent's height offset and the
 * player camera's pitch. LOADED_LOBBY destroys the stored instances.
 */
using Echo.Networking;
using Echo.Scenario;
using Echo.Shared;
using Echo.Shared.Player;
using OpenAI.Assistants;
using UnityEngine;

namespace Echo.AI
{
    public class ExploreAICharacterSpawnSystem : AICharacterSpawnSystem
    {
        // The AI characters instantiated locally for the Explore lobby.
        private GameObject[] _localAICharacterInstances;

        protected override void Start()
        {
            base.Start();

            EchoExplore.ExploreStateChanged += OnExploreStateChanged;
        }

        /// <summary>
        /// Removes the handler from the static event so this destroyed system is no longer called
        /// on later state changes.
        /// </summary>
        private void OnDestroy()
        {
            EchoExplore.ExploreStateChanged -= OnExploreStateChanged;
        }

        private void OnExploreStateChanged(ExploreState newState)
        {
            // Sessions of any other type are ignored, so no local characters are created or
            // destroyed in them.
            if (EchoExplore.SessionType != ExploreSessionType.INDIVIDUAL)
            {
                return; // Can only run in an individual session
            }

            switch (newState)
            {
                case ExploreState.LOADED_LOBBY:
                    OnLoadedLobby();
                    break;
                case ExploreState.LOADED_SCENARIO:
                    OnLoadedScenario();
                    break;
            }
        }

        private void OnLoadedLobby()
        {
            if (_localAICharacterInstances == null)
            {
                return;
            }

            // Destroy any characters in the scene (if they exist)
            for (var i = 0; i < _localAICharacterInstances.Length; ++i)
            {
                // Each slot is cleared and the array dropped, so the next scenario allocates a new
                // array sized to its own character count.
                Destroy(_localAICharacterInstances[i]);
                _localAICharacterInstances[i] = null;
            }

            _localAICharacterInstances = null;
        }

        private void OnLoadedScenario()
        {
            if (!EchoApp.CanUseAIFeatures())
            {
                return;
            }

            var scenario = EchoExplore.scenario.SelectedScenario;

            var aiCharacters = scenario.scenarioContent.aiCharacters;
            if (aiCharacters.IsNullOrEmpty())
            {
                return; // No AI characters
            }

            // The array is indexed like the character list. A character skipped for a missing
            // prefab leaves its slot null.
            _localAICharacterInstances = new GameObject[aiCharacters.Count];

            for (var i = 0; i < aiCharacters.Count; ++i)
            {
                var aiCharacter = aiCharacters[i];

                // Without a fitting spawn point, the character appears at the world origin with no
                // rotation.
                Vector3 position = Vector3.zero;
                Quaternion rotation = Quaternion.identity;

                var spawnPoint = TakeAvailableSpawnPointForCharacter(aiCharacter);
                if (spawnPoint != null)
                {
                    spawnPoint.transform.GetPositionAndRotation(out position, out rotation);
                }

                var aiCharacterType = aiCharacter.characterContent.type;
                // true selects the offline prefab, matching the local Instantiate below rather
                // than a networked one.
                var prefabName = GetPrefabNameForCharacter(aiCharacterType, true);
                if (prefabName == null)
                {
                    Debug.LogError($"Missing prefab for AI character type {aiCharacter.characterContent.type}");
                    continue;
                }

                GameObject prefab = AddressablePunPrefabPool.GetLoadedPrefabAsset(prefabName);
                GameObject aiCharacterObject = Instantiate(prefab, position, rotation);

                AssistantResponse agent = EchoExplore.ai.GetLoadedAssistantByCharacterId(aiCharacter.characterIdentifier);
                AICharacterSessionData personalityData = EchoExplore.ai.GetLoadedSessionDataByCharacterId(aiCharacter.characterIdentifier);

                AILocalCharacterComponent aiLocalCharacter = aiCharacterObject.GetComponent<AILocalCharacterComponent>();
                aiLocalCharacter.OnLocalInstantiate(agent, aiCharacter, personalityData); // Force a manual initialization of this character locally

                var settings = EchoExplore.ai.CharacterSettings;
                if (scenario.IsConversational())
                {
                    AICharacterConfiguration characterConfiguration = settings.GetConfiguration(aiCharacterType);

                    var agentComponent = aiCharacterObject.GetComponent<UnityEngine.AI.NavMeshAgent>();
                    // Maps the configured height to a small base offset. A height of 0.8 gives (1
                    // - 0.8) * 0.1 = 0.02, and a height of 1 gives 0.
                    var height = (1f - characterConfiguration.height) * 0.1f;
                    agentComponent.baseOffset = height;

                    // The camera pitch is set to the character's look offset. With several
                    // characters each iteration overwrites it, so the last character's value
                    // remains.
                    Transform playerCameraTransform = TaggedGameObjects.Player.GetComponent<IPlayerController>(true).PlayerCamera.transform;

                    Vector3 rotat = playerCameraTransform.eulerAngles;
                    rotat.x = characterConfiguration.lookOffset;
                    playerCameraTransform.eulerAngles = rotat;
                }

                _localAICharacterInstances[i] = aiCharacterObject;
            }
        }
    }
}
