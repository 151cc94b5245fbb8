/*
 * Sends one user message to an assistant thread and streams the run's reply, keeping actions
 * wrapped in | signs apart from the text that is shown. RunAsync posts the message to the
 * session's thread, starts a streamed run that includes the assistant's tools when it has any, and
 * routes each server event to OnStreamEvent. That handler parses the event JSON, reads the first
 * content item's text and whether the event is a completed thread.message, and OnTextReceived
 * turns this into TEXT, ACTION or COMPLETED updates through StreamUpdate. The action flag and
 * start index persist across the events of a run, so the events must arrive in order.
 */
namespace Echo.AI
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Newtonsoft.Json.Linq;
    using OpenAI.Assistants;
    using OpenAI.Threads;
    using UnityEngine;
    using Utilities.WebRequestRest.Interfaces;
    
    public class TextExchangeRunner
    {
        /// <summary>
        /// Low sampling temperature passed with every run request.
        /// </summary>
        private const double TEMPERATURE = 0.1;
        
        public event ThreadRunStreamCallback StreamUpdate;
        
        private readonly AICharacterSessionData _sessionData;
        private readonly string _text;
        private readonly AISystem _aiSystem;
        private readonly AssistantResponse _assistant;
        private static readonly int TaskDelayMilliseconds = Mathf.RoundToInt(Time.fixedDeltaTime * 1000);
        
        private bool _receivingAction;
        private int _startIndexOfReceivedAction;
        private ThreadRunStreamUpdate _lastUpdate;
        
        public TextExchangeRunner(AssistantResponse assistant, AISystem aiSystem, string text, AICharacterSessionData sessionData)
        {
            _assistant = assistant;
            _aiSystem = aiSystem;
            _sessionData = sessionData;
            _text = text;
        }

        public async Task RunAsync(CancellationToken cancellationToken)
        {
            try
            {
                float startTime = Time.time;
                string threadId = _sessionData.threadId;
                await _aiSystem.AzureGPT4Client.ThreadsEndpoint.CreateMessageAsync(threadId, _text, cancellationToken);
                
                // Checked after the message is posted; returns quietly without starting a run
                // rather than throwing.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                var tools = _assistant.Tools;
                
                // Tools are passed only when the assistant has at least one.
                if (tools != null && tools.Count > 0)
                {
                    await _aiSystem.AzureGPT4Client.ThreadsEndpoint.CreateRunAsync(
                    threadId, 
                    new CreateRunRequest(_assistant.Id, temperature: TEMPERATURE, tools: tools), 
                    OnStreamEvent, 
                    cancellationToken);
                }
                
                else
                {
                    await _aiSystem.AzureGPT4Client.ThreadsEndpoint.CreateRunAsync(
                    threadId, 
                    new CreateRunRequest(_assistant.Id, temperature: TEMPERATURE), 
                    OnStreamEvent, 
                    cancellationToken);
                }
                
                // The streamed run has finished once CreateRunAsync returns.
                _lastUpdate = ThreadRunStreamUpdate.COMPLETED;
                
                while (_lastUpdate != ThreadRunStreamUpdate.COMPLETED)
                {
                    await Task.Delay(TaskDelayMilliseconds, cancellationToken);
                }
                
                Debug.Log($"Completed text exchange in {Time.time - startTime} seconds.");
            }
            
            catch (OperationCanceledException)
            {
                Debug.Log("[VoiceExchangeRunner] Voice exchange was cancelled.");
                throw;
            }
            
            catch (Exception ex)
            {
                Debug.LogError("[VoiceExchangeRunner] Exception: " + ex.Message);
                throw;
            }
        }
        
        private Task OnStreamEvent(IServerSentEvent streamEvent)
        {
            // The whole event is parsed as JSON; the local functions below read from this object.
            var jObject = JObject.Parse(streamEvent.ToJsonString());
            
            bool TryGetContent(out JToken content)
            {
                content = null;
                
                return jObject.TryGetValue("content", out content);
            }

            bool DetermineCompletion()
            {
                // Counts as complete only for a thread.message object that has a completed_at key.
                if (!jObject.TryGetValue("object", out JToken idToken) || idToken.ToString() != "thread.message")
                {
                    return false;
                }
                
                return jObject.ContainsKey("completed_at");
            }
            
            // Events with no content key or an empty content array are ignored.
            if (!TryGetContent(out JToken contentToken))
            {
                return Task.CompletedTask;
            }
            
            var content = (JArray)contentToken;
            
            if (content.Count == 0)
            {
                return Task.CompletedTask;
            }
            
            // Only the first content item's text value is read.
            var text = content[0]["text"]["value"].ToString();
            bool isLast = DetermineCompletion();
            OnTextReceived(text, isLast);

            return Task.CompletedTask;
        }
        
        /// <summary>
        /// Order matters: the end check runs only while an action is being received, the start
        /// check is skipped on the last event, and text is suppressed while an action is open; for
        /// example "Hi" gives TEXT, then "Hi |{" opens an action at index 3, and a later "Hi
        /// |{...}|" ending in | yields the action.
        /// </summary>
        private void OnTextReceived(string text, bool isLast)
        {   
            if (ReceivedEndOfAction(text))
            {
                OnEndOfActionReceived(text);
                return;
            }
            
            if (!isLast && ReceivedStartOfAction(text, out int index))
            {
                OnStartOfActionReceived(index);
                return;
            }
            
            if (_receivingAction)
            {
                return;
            }
            
            if (isLast)
            {
                // On the final event, any action text is stripped before the COMPLETED update.
                ConversationUtility.RemoveActionFromTextIfNecessary(ref text);
                UpdateStream(text, ThreadRunStreamUpdate.COMPLETED);
            }
            
            else
            {
                UpdateStream(text, ThreadRunStreamUpdate.TEXT);
            }
        }

        private void UpdateStream(string text, ThreadRunStreamUpdate type)
        {
            _lastUpdate = type;
            StreamUpdate?.Invoke(text, type);
        }

        private void OnStartOfActionReceived(int index)
        {
            _startIndexOfReceivedAction = index;
            _receivingAction = true;
        }
        
        private void OnEndOfActionReceived(string text)
        {
            // Takes everything between the opening | and the last character; for "Hi |{"a":1}|"
            // with index 3, the start is 4 and the length is 12-3-2=7, giving {"a":1}.
            var action = text.Substring(_startIndexOfReceivedAction + 1, text.Length - _startIndexOfReceivedAction - 2);
            UpdateStream(action, ThreadRunStreamUpdate.ACTION);
            _receivingAction = false;
        }
        
        private bool ReceivedEndOfAction(string text)
        {
            // Looks only at the final character, and only while an action is open.
            return _receivingAction && text[^1] == '|';
        }
        
        private bool ReceivedStartOfAction(string text, out int index)
        {
            index = -1;
            
            if (_receivingAction)
            {
                return false;
            }
            
            char[] characters = text.ToCharArray();
            // Index of the first | in the text, or -1 when there is none.
            index = Array.IndexOf(characters, '|');
            return index != -1;
        }
    }
}
