/*
 * Connects conversation code to AISystem's runners. Each Get method asks AISystem for a runner,
 * subscribes handlers to its events and returns it, or returns null when none is made. Events from
 * explanation, text and voice runners are funnelled into one set of public events for question
 * text, partial and full response text, actions, partial audio clips and finished audio.
 * Subscribers therefore handle every runner kind the same way.
 */
using System.Threading;
using Echo.Scenario;
using OpenAI.Assistants;
using UnityEngine;

namespace Echo.AI
{
    /// <summary>
    /// A pass-through class to make work with the AI system more convenient.
    /// </summary>
    public class ConversationProcessor
    {
        private readonly AISystem _system;

        /// <summary>
        /// Passed to AISystem only when an explanation runner is requested.
        /// </summary>
        public ConversationType ProcessType { get; set; }
        public CancellationToken CancellationToken { get; set; } = CancellationToken.None;
        public event System.Action<string> QuestionTextProcessed;
        public event System.Action<string> PartialResponseTextProcessed;
        public event System.Action<string> ResponseTextProcessed;
        public event System.Action<AudioClip> PartialResponseAudioProcessed;
        public event System.Action<AICharacterAction> ResponseActionProcessed;
        public event System.Action ResponseAudioProcessed;

        public ConversationProcessor(AISystem system)
        {
            _system = system;
        }

        public ExplanationRunner GetInteractableExplainer(AssistantResponse assistant, InteractableComponent interactable, AICharacterComponent character)
        {
            ExplanationRunner runner = _system.GetRunner(assistant, interactable, character, ProcessType);
            if (runner == null) return null;

            // Explanation runners report text through StreamUpdate and send buffered fragments
            // when audio starts. Completed speech raises ResponseAudioProcessed.
            runner.StreamUpdate += OnChatCompletionStreamUpdate;
            runner.PartialResponseReceived += OnPartialAudioProcessed;
            runner.StartedResponseAudio += OnStartedResponseAudio;
            runner.CompletedSpeech += OnCompletedVoiceExchange;

            return runner;
        }

        public TextExchangeRunner GetTextExchanger(AssistantResponse assistant, string text, AICharacterSessionData sessionData)
        {
            // A text exchange reports only through StreamUpdate, so it raises no audio events.
            TextExchangeRunner runner = _system.GetRunner(assistant, text, sessionData);
            if (runner == null) return null;

            runner.StreamUpdate += OnThreadRunStreamUpdate;

            return runner;
        }

        public VoiceExchangeRunner GetVoiceExchanger(UserInOrganization user, AssistantResponse assistant, AICharacterSessionData sessionData)
        {
            // Same wiring as the overload below, with a null recording passed to AISystem.
            VoiceExchangeRunner runner = _system.GetRunner(user, assistant, null, sessionData);
            if (runner == null) return null;

            runner.QuestionReceived += OnQuestionTextProcessed;
            runner.PartialTextReceived += OnPartialTextReceived;
            runner.CompleteTextReceived += OnCompleteTextReceived;
            runner.ActionReceived += OnActionReceived;
            runner.PartialResponseAudioReceived += OnPartialAudioProcessed;
            runner.CompletedExchange += OnCompletedVoiceExchange;

            return runner;
        }

        public VoiceExchangeRunner GetVoiceExchanger(UserInOrganization user, AssistantResponse assistant, AudioClip recording, AICharacterSessionData sessionData)
        {
            VoiceExchangeRunner runner = _system.GetRunner(user, assistant, recording, sessionData);
            if (runner == null) return null;

            runner.QuestionReceived += OnQuestionTextProcessed;
            runner.PartialTextReceived += OnPartialTextReceived;
            runner.CompleteTextReceived += OnCompleteTextReceived;
            runner.ActionReceived += OnActionReceived;
            runner.PartialResponseAudioReceived += OnPartialAudioProcessed;
            runner.CompletedExchange += OnCompletedVoiceExchange;

            return runner;
        }

        private void OnStartedResponseAudio(string[] partialTexts)
        {
            // Each buffered fragment is raised as its own partial-text event, in array order.
            foreach (string partialText in partialTexts)
            {
                PartialResponseTextProcessed?.Invoke(partialText);
            }
        }

        private void OnThreadRunStreamUpdate(string text, ThreadRunStreamUpdate type)
        {
            switch (type)
            {
                case ThreadRunStreamUpdate.TEXT:
                    OnPartialTextReceived(text);
                    break;
                case ThreadRunStreamUpdate.ACTION:
                    // Action text that fails to parse is dropped without any event.
                    if (!AICharacterAction.TryParse(text, out AICharacterAction action)) return;
                    OnActionReceived(action);
                    break;
                case ThreadRunStreamUpdate.COMPLETED:
                    OnCompleteTextReceived(text);
                    break;
            }
        }

        private void OnPartialTextReceived(string partialText)
        {
            PartialResponseTextProcessed?.Invoke(partialText);
        }

        private void OnCompleteTextReceived(string text)
        {
            ResponseTextProcessed?.Invoke(text);
        }

        private void OnActionReceived(AICharacterAction action)
        {
            ResponseActionProcessed?.Invoke(action);
        }

        /// <summary>
        /// Update types other than TEXT and COMPLETED are ignored.
        /// </summary>
        private void OnChatCompletionStreamUpdate(string text, ChatCompletionStreamUpdate type)
        {
            switch (type)
            {
                case ChatCompletionStreamUpdate.TEXT:
                    PartialResponseTextProcessed?.Invoke(text);
                    break;
                case ChatCompletionStreamUpdate.COMPLETED:
                    ResponseTextProcessed?.Invoke(text);
                    break;
            }
        }

        private void OnQuestionTextProcessed(string text)
        {
            QuestionTextProcessed?.Invoke(text);
        }

        /// <summary>
        /// Shared by explanation and voice runners as their end-of-speech handler.
        /// </summary>
        private void OnCompletedVoiceExchange()
        {
            ResponseAudioProcessed?.Invoke();
        }

        private void OnPartialAudioProcessed(AudioClip partialAudio)
        {
            PartialResponseAudioProcessed?.Invoke(partialAudio);
        }
    }
}
