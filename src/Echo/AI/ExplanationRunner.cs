/*
 * Runs one chat completion built from a system message and a user message, as either streamed text
 * or streamed speech. In text mode, deltas from the Azure GPT-4 client are added to a builder,
 * StreamUpdate gets the whole text so far each time, and Run then polls until a COMPLETED update
 * has been raised. In speech mode, the request goes to ChatToSpeechBinder, whose partial texts are
 * collected and whose audio clips are forwarded, with the first clip also raising
 * StartedResponseAudio with the texts gathered up to then. The builder, text list and audio flag
 * belong to the instance and are not reset between runs.
 */
namespace Echo.AI
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using OpenAI;
    using OpenAI.Assistants;
    using OpenAI.Chat;
    using OpenAI.Models;
    using OpenAI.Threads;
    using UnityEngine;
    
    public class ExplanationRunner
    {
        public event System.Action<string, ChatCompletionStreamUpdate> StreamUpdate;
        
        public event System.Action<string[]> StartedResponseAudio;
        public event System.Action<AudioClip> PartialResponseReceived;
        public event System.Action CompletedSpeech;
        
        private readonly ConversationType _conversationType;
        private readonly AICharacterSessionData _sessionData;
        private readonly AISystem _aiSystem;
        private readonly string _userMessage;
        private readonly string _systemMessage;
        private readonly OpenAI.Chat.Message[] _messages;
        private ChatCompletionStreamUpdate _lastUpdate;
        private bool _receivingAudio;
        private readonly List<string> _partialTexts = new List<string>();
        
        private readonly ChatToSpeechBinder _binder;
        
        private readonly StringBuilder _responseBuilder = new StringBuilder();
        
        /// <summary>
        /// fixedDeltaTime in milliseconds, read once when the type initializes; for example 0.02 s
        /// gives a 20 ms poll interval.
        /// </summary>
        private static readonly int TaskDelayMilliseconds = Mathf.RoundToInt(Time.fixedDeltaTime * 1000);

        public ExplanationRunner
        (
            AssistantResponse assistant,
            AISystem aiSystem,
            string userMessage,
            string systemMessage,
            ConversationType conversationType,
            AICharacterSessionData sessionData
        )
        {
            _aiSystem = aiSystem;
            _conversationType = conversationType;
            _sessionData = sessionData;
            _userMessage = userMessage;
            _systemMessage = systemMessage;
            // Two messages, with the system message first and the user message second.
            _messages = new OpenAI.Chat.Message[]
            {
                new (Role.System, _systemMessage),
                new (Role.User, _userMessage)
            };
            _binder = new ChatToSpeechBinder(assistant, aiSystem, sessionData.voiceId);
            _binder.PartialAudioReceived += OnPartialClipReceived;
            _binder.PartialTextReceived += OnPartialTextReceived;
        }
        
        public async Task Run(CancellationToken cancellationToken)
        {
            // Any other conversation type matches no case, so Run completes without doing
            // anything.
            switch (_conversationType)
            {
                case ConversationType.TEXT:
                    await RunTextExplanation(cancellationToken);
                    break;
                case ConversationType.SPEECH:
                    await RunSpeechExplanation(cancellationToken);
                    break;
            }
        }

        private async Task RunTextExplanation(CancellationToken cancellationToken)
        {
            float startTime = Time.time;
            Model model = _aiSystem.Settings.model;
            var request = new ChatRequest(_messages, model);
            await _aiSystem.AzureGPT4Client.ChatEndpoint.StreamCompletionAsync(request, OnTextStreamEvent, false, cancellationToken);
            
            // Exits only after a COMPLETED update; cancellation makes Task.Delay throw out of the
            // loop.
            while (_lastUpdate != ChatCompletionStreamUpdate.COMPLETED)
            {
                await Task.Delay(TaskDelayMilliseconds, cancellationToken);
            }

            Debug.Log($"Completed text explanation in {Time.time - startTime} seconds.");
        }

        private async Task RunSpeechExplanation(CancellationToken cancellationToken)
        {
            Model model = _aiSystem.Settings.model;
            var request = new ChatRequest(_messages, model);
            await _binder.StreamChatCompletionAsync(request, cancellationToken);
            CompletedSpeech?.Invoke();
        }
        
        /// <summary>
        /// Deltas are appended until a chunk carries a finish reason, and that last chunk's delta
        /// is not appended; for example "Hel", "lo", then a finish chunk give TEXT "Hel", TEXT
        /// "Hello", COMPLETED "Hello".
        /// </summary>
        private Task OnTextStreamEvent(ChatResponse response)
        {
            var choice = response.FirstChoice;
            var deltaContent = choice.Delta.Content;
            var isLast = !string.IsNullOrEmpty(choice.FinishReason);
            
            if (!isLast)
            {
                _responseBuilder.Append(deltaContent);
            }
            
            if (isLast)
            {
                var text = _responseBuilder.ToString();
                UpdateStream(text, ChatCompletionStreamUpdate.COMPLETED);
            }

            else
            {
                var text = _responseBuilder.ToString();
                UpdateStream(text, ChatCompletionStreamUpdate.TEXT);
            }

            return Task.CompletedTask;
        }
        
        private void UpdateStream(string text, ChatCompletionStreamUpdate type)
        {
            _lastUpdate = type;
            StreamUpdate?.Invoke(text, type);
        }
        
        private void OnPartialTextReceived(string partialText)
        {
            _partialTexts.Add(partialText);
        }
        
        /// <summary>
        /// The first clip sets _receivingAudio and raises StartedResponseAudio once with the texts
        /// collected so far; later clips are only forwarded.
        /// </summary>
        private void OnPartialClipReceived(AudioClip partialClip)
        {
            if (!_receivingAudio)
            {
                _receivingAudio = true;
                StartedResponseAudio?.Invoke(_partialTexts.ToArray());
            }
            
            PartialResponseReceived?.Invoke(partialClip);
        }
    }
}
