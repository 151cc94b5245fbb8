using System.Threading.Tasks;
using Echo.AI;
using Echo.Scenario;
using Echo.Shared.AI;
using OpenAI;
using OpenUtility.Data;
using OpenAI.Assistants;
using UnityEngine;

namespace Echo
{
    public partial class AISystem
    {
        /// <summary>
        /// Sets up the OpenAI clients with the organisation's key. Leftover threads of a previous run are deleted and
        /// the preset assistants downloaded when the settings ask for it.
        /// </summary>
        public async Task<RequestResult> InitializeOpenAIAsync(string apiKey)
        {
            if (InitializedOpenAI)
                return RequestResult.CreateSuccess();

            Debug.Log("[AISystem] Initializing OpenAI");

            if (string.IsNullOrEmpty(apiKey))
            {
                Debug.LogError("[AISystem] API key is null or empty.");

                return RequestResult.CreateError("API key is null or empty.");
            }

            AzureGPT4Configuration = ScriptableObject.CreateInstance<OpenAIConfiguration>();
            AzureGPT4Configuration.ApiKey = apiKey;
            AzureGPT4Client = new OpenAIClient(AzureGPT4Configuration);
            OpenAIClient = new OpenAIClient(AzureGPT4Configuration);
            InitializedOpenAI = true;

            if (_deleteLeftoverThreadsOnInitialize)
            {
                await DeleteLeftoverThreads();
            }

            if (_loadPresetAssistantsOnInitialize)
            {
                foreach (AICharacterPreset preset in _presetAssistantIds.Keys)
                {
                    await DownloadAssistantsForPresetAsync(preset);
                }
            }

            OnInitializeOpenAI();

            return RequestResult.CreateSuccess();
        }

        /// <summary>
        /// A runner in which the character explains the interactable and the values of its parts.
        /// </summary>
        public ExplanationRunner GetRunner(AssistantResponse assistant, InteractableComponent interactable,
            AICharacterComponent character, ConversationType conversationType)
        {
            if (!InitializedOpenAI)
            {
                Debug.Log("Cannot explain interactable, OpenAI not initialized.");

                return null;
            }

            string systemMessage = AIInstruction.InteractableExplanation(_baseAssistantSettings.instructions,
                character.CharacterData, interactable);
            string userMessage = $"Explain {interactable.Instance.Title}.";

            return new ExplanationRunner(assistant, this, userMessage, systemMessage, conversationType,
                character.SessionData);
        }

        /// <summary>
        /// A runner that sends the text to the character's thread and streams its answer.
        /// </summary>
        public TextExchangeRunner GetRunner(AssistantResponse assistant, string text, AICharacterSessionData sessionData)
        {
            if (!InitializedOpenAI)
            {
                Debug.Log("Cannot exchange text, OpenAI not initialized.");

                return null;
            }

            return new TextExchangeRunner(assistant, this, text, sessionData);
        }

        /// <summary>
        /// A runner that sends the recording (or a text) to the character's thread and speaks its answer.
        /// </summary>
        public VoiceExchangeRunner GetRunner(UserInOrganization user, AssistantResponse assistant, AudioClip recording,
            AICharacterSessionData sessionData)
        {
            if (!InitializedOpenAI || !InitializedElevenLabs)
            {
                Debug.Log("Cannot exchange speech, OpenAI or ElevenLabs not initialized.");

                return null;
            }

            return new VoiceExchangeRunner(user, assistant, this, recording, sessionData);
        }
    }
}
