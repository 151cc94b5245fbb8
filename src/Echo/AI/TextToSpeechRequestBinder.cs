using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Echo.Shared;
using ElevenLabs;
using ElevenLabs.TextToSpeech;
using ElevenLabs.Voices;
using OpenAI;
using OpenAI.Assistants;
using OpenAI.Audio;
using OpenAI.Models;
using UnityEngine;
using Utilities.Async;
using Voice = OpenAI.Voice;

namespace Echo.AI
{
    public class TextToSpeechRequestBinder
    {
        public event Action<string> PartialTextReceived;
        public event Action<string> CompleteTextReceived;
        public event Action<AudioClip> PartialAudioReceived;

        private readonly SubscriptionTier _subscription;
        private readonly ElevenLabsClient _elevenLabsClient;
        private readonly ElevenLabs.Voices.Voice _voice;

        protected readonly AISystem _aiSystem;
        protected readonly AssistantResponse _assistant;

        private CancellationToken _cancellationToken;
        private bool _startedReceivingAudio;
        private bool _startedReceivingText;
        private bool _isReceivingText;
        private string _previousText;
        private float _startTime;
        private float _timeAtFirstTextSend;

        // Request Scheduling
        private const int MinTextLengthToSend = 15;
        private const int MaxParallelRequests = 2;
        private readonly struct SpeechRequestTaskContainer
        {
            public readonly TextToSpeechRequest request;
            public readonly bool isRetry;

            private readonly Task<VoiceClip> task;
            public bool IsTaskCompleted => task.IsCompleted;

            public SpeechRequestTaskContainer(Task<VoiceClip> task, TextToSpeechRequest request, bool isRetry)
            {
                this.task = task;
                this.request = request;
                this.isRetry = isRetry;
            }

            public bool TryGetResult(out VoiceClip result)
            {
                result = null;

                try
                {
                    result = task.Result;
                    return true;
                }
                catch (Exception exception)
                {
                    Debug.Log($"Caught exception error: {exception.Message}");
                    return false;
                }
            }
        }
        private readonly List<SpeechRequestTaskContainer> _speechRequests = new List<SpeechRequestTaskContainer>();

        private const int SendIntervalMilliseconds = 300;
        private const int RetryIntervalMilliseconds = 200;

        protected static readonly int TaskDelayMilliseconds = Mathf.RoundToInt(Time.fixedDeltaTime * 1000);
        
        private readonly List<string> _partialTextBuffer = new List<string>();
        private readonly StringBuilder _deltaTextBuilder = new StringBuilder();

        protected Task SendTextToSpeechTask { get; private set; }

        protected OpenAIClient OpenAIClient { get; private set; }

        protected TextToSpeechRequestBinder(AssistantResponse assistant, AISystem system, string voiceId)
        {
            _assistant = assistant;
            _aiSystem = system;
            _voice = system.GetLoadedVoiceById(voiceId);

            _subscription = EchoApp.GetSubscriptionTier();
            _elevenLabsClient = system.ElevenLabsClient;
            _elevenLabsClient.EnableDebug = false;
            OpenAIClient = system.AzureGPT4Client;
        }

        protected void OnRequestStart(CancellationToken cancellationToken)
        {
            _isReceivingText = true;
            _startedReceivingAudio = false;
            _startTime = Time.time;
            _timeAtFirstTextSend = 0;
            _cancellationToken = cancellationToken;
            _deltaTextBuilder.Clear();
        }

        private bool GetShouldSendTextToSpeech()
        {
            // if currently receiving text, then we should send text to speech
            if (_isReceivingText)
                return true;
            
            // if there is remaining text to send, then we should send text to speech
            if (_deltaTextBuilder.Length > 0) 
                return true;

            // if there are requests to wait on, we can not complete until then
            if (_speechRequests.Count > 0)
                return true;

            // otherwise, do not send text to speech
            return false;
        }

        private bool PrepareTextToSpeechRequest()
        {
            // if we are waiting for a retry, do not send until complete
            if (_speechRequests.Count > 0 && _speechRequests[0].isRetry)
                return false;

            // if having too many requests sent, do not send any more until the previous ones complete
            if (_speechRequests.Count >= MaxParallelRequests)
                return false;

            int textLength = _deltaTextBuilder.Length;
            // if there is no text left to send, do not send
            if (textLength == 0)
                return false;

            // if we have an end-of-sentence (and a space, to avoid decimal values) we should send
            if (ConversationUtility.ContainsEndOfSentence(_deltaTextBuilder) && StringUtility.ContainsWhiteSpace(_deltaTextBuilder))
                return true;
            
            // if we met the minimum text length to send, send
            if (textLength >= MinTextLengthToSend)
                return true;
            
            // if we have not met the minimum text length and we are still receiving text, do not send
            if (_isReceivingText)
                return false;
            
            // If we are not receiving text, we need to trim it, because once we do that there may not be any text left to send
            StringUtility.TrimEnd(_deltaTextBuilder, '\n');

            return _deltaTextBuilder.Length > 0;
        }

        private string ProduceTextForRequest()
        {
            // we do not need to include edge-case text if we are not still receiving text
            if (!_isReceivingText)
            {
                string output = _deltaTextBuilder.ToString();
                _deltaTextBuilder.Clear();
                return output;
            }

            // we include all whole-sentence thoughts, and leave the rest in the buffer
            int lastIndexOfSentenceEnding = ConversationUtility.LastIndexOfAnyEndOfSentence(_deltaTextBuilder);
            
            // The first text may not have any end-of-sentence indicator, so we find the last space as the end-of-sentence
            if (lastIndexOfSentenceEnding == -1)
            {
                int lastSpaceIndex = StringUtility.LastIndexOf(_deltaTextBuilder, ' ');
                return StringUtility.Take(_deltaTextBuilder, 0, lastSpaceIndex);
            }

            // get the text to include in this request
            if (lastIndexOfSentenceEnding == _deltaTextBuilder.Length - 1)
            {
                string output = _deltaTextBuilder.ToString();
                _deltaTextBuilder.Clear();
                return output;
            }

            return StringUtility.Take(_deltaTextBuilder, 0, lastIndexOfSentenceEnding + 1);
        }

        [SuppressMessage("ReSharper", "VirtualMemberNeverOverridden.Global")]
        protected virtual void OnStartedReceivingAudio()
        {
            Debug.Log($"Completed text-to-speech in {Time.time - _timeAtFirstTextSend} seconds.");
            _startedReceivingAudio = true;
        }
        
        protected void OnTextContentReceived(string partialText, string deltaText, bool isLast)
        {
            if (!_startedReceivingText)
            {
                Debug.Log($"Completed thread-to-text in {Time.time - _startTime} seconds.");
                _startedReceivingText = true;
            }

            _isReceivingText = !isLast;
            
            // We have to remove actions before we send information upwards, otherwise actions will be displayed as speech
            ConversationUtility.RemoveActionFromTextIfNecessary(ref partialText);

            if (_startedReceivingAudio || isLast)
                SendPartialTextUpwards(partialText);
            else
                BufferPartialText(partialText);

            if (deltaText != null)
                _deltaTextBuilder.Append(deltaText);

            if (_timeAtFirstTextSend == 0)
                _timeAtFirstTextSend = Time.time;

            if (SendTextToSpeechTask == null || SendTextToSpeechTask.IsCompleted)
                SendTextToSpeechTask = GetTextToSpeechTaskConformSubscription();

            if (isLast)
                CompleteTextReceived?.Invoke(partialText);
        }

        private void SendPartialTextUpwards(string partialText)
        {
            if (_partialTextBuffer.Count == 0)
            {
                PartialTextReceived?.Invoke(partialText);
                return;
            }
            
            foreach (string text in _partialTextBuffer)
            {
                PartialTextReceived?.Invoke(text);
            }
            _partialTextBuffer.Clear();
            PartialTextReceived?.Invoke(partialText);
        }

        private void BufferPartialText(string partialText) => _partialTextBuffer.Add(partialText);

        private Task GetTextToSpeechTaskConformSubscription() => _subscription switch
        {
            SubscriptionTier.NONE => SendElevenLabsTextToSpeech(),
            SubscriptionTier.INDIVIDUAL => SendElevenLabsTextToSpeech(),
            SubscriptionTier.TEAM => SendElevenLabsTextToSpeech(),
            SubscriptionTier.ENTERPRISE => SendElevenLabsTextToSpeech(),
            _ => throw new ArgumentOutOfRangeException()
        };

        private async Task SendOpenAiTextToSpeech()
        {
            while (_isReceivingText)
                await Task.Delay(RetryIntervalMilliseconds, _cancellationToken);
            
            Voice voice = ConversationUtility.GetSpeechVoiceFromElevenLabsVoiceId(_voice.Id);
            Model model = Model.TTS_1;
            SpeechRequest request = new SpeechRequest($"{_deltaTextBuilder}", model, voice, responseFormat: SpeechResponseFormat.PCM);
            await OpenAIClient.AudioEndpoint.CreateSpeechStreamAsync(request, audioClip =>
            {
                if (!_startedReceivingAudio)
                    OnStartedReceivingAudio();
                
                PartialAudioReceived?.Invoke(audioClip);
            }, _cancellationToken);

            _deltaTextBuilder.Clear();
        }

        private async Task SendElevenLabsTextToSpeech()
        {
            await Awaiters.UnityMainThread;

            while (GetShouldSendTextToSpeech())
            {
                await Task.Delay(SendIntervalMilliseconds, _cancellationToken);
                await Awaiters.UnityMainThread;

                // Maybe produce a new request
                if (PrepareTextToSpeechRequest())
                {
                    string textToSend = ProduceTextForRequest();
                    if (string.IsNullOrEmpty(textToSend))
                        continue;

                    Debug.Log($"Sending text: {textToSend}");
                    TextToSpeechRequest request = new TextToSpeechRequest(
                        _voice, text: textToSend,
                        outputFormat: OutputFormat.PCM_24000,
                        model: ConversationUtility.TurboV2_5_Model,
                        cacheFormat: CacheFormat.Ogg,
                        previousText: _previousText);

                    Task<VoiceClip> task = _elevenLabsClient.TextToSpeechEndpoint.TextToSpeechAsync(request, _cancellationToken);
                    SpeechRequestTaskContainer container = new SpeechRequestTaskContainer(task, request, isRetry: false);
                    _speechRequests.Add(container);

                    // push current request to previous
                    _previousText = textToSend;
                }

                // if there are any pending requests, see if the one we were waiting on has completed
                if (_speechRequests.Count == 0)
                    continue;

                SpeechRequestTaskContainer speechRequestTaskContainer = _speechRequests[0];
                if (!speechRequestTaskContainer.IsTaskCompleted)
                    continue;
                
                // failed to produce a result, so retry
                if (!speechRequestTaskContainer.TryGetResult(out VoiceClip result))
                {
                    await Task.Delay(RetryIntervalMilliseconds, _cancellationToken);
                    await Awaiters.UnityMainThread;
                    Debug.Log("Retrying request...");
                    Task<VoiceClip> retryTask = _elevenLabsClient.TextToSpeechEndpoint.TextToSpeechAsync(speechRequestTaskContainer.request, _cancellationToken);
                    SpeechRequestTaskContainer retryContainer = new SpeechRequestTaskContainer(retryTask, speechRequestTaskContainer.request, isRetry: true);
                    _speechRequests[0] = retryContainer;
                    continue;
                }
                
                // it produced a result that needs to be sent upward and removed from the container
                if (!_startedReceivingAudio) 
                    OnStartedReceivingAudio();
                
                _speechRequests.RemoveAt(0);
                PartialAudioReceived?.Invoke(result.AudioClip);
            }
        }
    }
}
