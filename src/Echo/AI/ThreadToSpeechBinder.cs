/*
 * Turns an assistant thread's reply into speech, either by streaming the run's server-sent events
 * or by waiting for the run and reading its newest message. Text between a pair of '|' characters
 * is treated as a character action rather than spoken text. Spoken text builds up in
 * _partialTextBuilder and goes to the base class through OnTextContentReceived. A parsed action is
 * kept in _receivedAction and raised through ActionReceived once audio starts. Each entry method
 * resets this per-request state before sending anything.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using OpenAI.Assistants;
using OpenAI.Extensions;
using OpenAI.Threads;
using OpenAI;
using Utilities.Async;
using UnityEngine;
using Utilities.WebRequestRest;
using Utilities.WebRequestRest.Interfaces;
using System.Linq;

namespace Echo.AI
{
    public class ThreadToSpeechBinder : TextToSpeechRequestBinder
    {
        /// <summary>
        /// True from the opening '|' of an action until its closing '|'; while it is set, streamed
        /// text is not passed on for speech.
        /// </summary>
        private bool _receivingAction;

        /// <summary>
        /// Position of the opening '|' in the accumulated partial text, used later to cut out the
        /// action name.
        /// </summary>
        private int _startIndexOfReceivedAction;

        private string _previousTextSend;

        private string _previousTextReceived;

        private AICharacterAction? _receivedAction;

        private readonly StringBuilder _partialTextBuilder = new StringBuilder();

        /// <summary>
        /// Low sampling temperature, sent with every run request in both entry methods.
        /// </summary>
        private const double TEMPERATURE = 0.1;

        public ThreadToSpeechBinder(AssistantResponse assistant, AISystem system, string voiceId) : base(assistant,
            system, voiceId)
        {
        }

        public async Task StreamThreadRunAsync(string threadId, string message, CancellationToken cancellationToken)
        {
            // Clears state left by a previous request so an old action or old text cannot leak
            // into this reply.
            _receivedAction = null;
            _receivingAction = false;
            _startIndexOfReceivedAction = 0;
            _partialTextBuilder.Clear();
            OnRequestStart(cancellationToken);

            try
            {
                var messageResponse = await OpenAIClient.ThreadsEndpoint.CreateMessageAsync(threadId, message, cancellationToken);

                // Resumes on the Unity main thread before the run is created and its stream
                // callbacks begin.
                await Awaiters.UnityMainThread;
                var tools = _assistant.Tools;
                if (tools != null && tools.Count > 0)
                {
                    // If any tool is file search, "required" forces the run to call a tool;
                    // otherwise null leaves the default choice.
                    var toolChoice = tools.Any(t => t.Type == Tool.FileSearch.Type) ? "required" : null;
                    await OpenAIClient.ThreadsEndpoint.CreateRunAsync(threadId,
                        new CreateRunRequest(_assistant.Id, temperature: TEMPERATURE, tools: tools, toolChoice: toolChoice),
                        OnStreamCallback,
                        cancellationToken: cancellationToken);
                }
                else
                {
                    await OpenAIClient.ThreadsEndpoint.CreateRunAsync(threadId,
                        new CreateRunRequest(_assistant.Id, temperature: TEMPERATURE),
                        OnStreamCallback,
                        cancellationToken: cancellationToken);
                }
                // Polls every TaskDelayMilliseconds until SendTextToSpeechTask is non-null, then
                // awaits it, so the method finishes only after speech sending finishes.
                while (SendTextToSpeechTask == null)
                {
                    await Task.Delay(TaskDelayMilliseconds, cancellationToken);
                }

                await SendTextToSpeechTask;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown without logging, unlike the other failures below.
                throw;
            }
            //catching it to print the error response code and message from response.
            catch (RestException rEx)
            {
                Debug.LogError($"response code: {rEx.Response.Code}. Message: {rEx.Message}");
                throw;
            }
            catch (Exception e)
            {
                Debug.LogError($"[{nameof(StreamThreadRunAsync)}] {e.GetType()} Exception caught: {e.Message} {e.StackTrace}");
                throw;
            }
        }

        /// <summary>
        /// Runs the thread on the message without streaming: the whole reply is turned into speech once the run completed.
        /// </summary>
        public async Task RunAsync(string threadId, string message, CancellationToken cancellationToken)
        {
            _receivedAction = null;
            _partialTextBuilder.Clear();
            OnRequestStart(cancellationToken);

            try
            {
                await OpenAIClient.ThreadsEndpoint.CreateMessageAsync(threadId, message, cancellationToken);

                var tools = _assistant.Tools;
                var request = tools != null && tools.Count > 0
                    ? new CreateRunRequest(_assistant.Id, temperature: TEMPERATURE, tools: tools,
                        toolChoice: tools.Any(t => t.Type == Tool.FileSearch.Type) ? "required" : null)
                    : new CreateRunRequest(_assistant.Id, temperature: TEMPERATURE);
                var run = await OpenAIClient.ThreadsEndpoint.CreateRunAsync(threadId, request, cancellationToken: cancellationToken);
                // Waits for the run's status to change before listing the messages produced by
                // that run.
                run = await run.WaitForStatusChangeAsync(cancellationToken: cancellationToken);
                var messages = await OpenAIClient.ThreadsEndpoint.ListMessagesAsync(threadId, runId: run.Id, cancellationToken: cancellationToken);
                await Awaiters.UnityMainThread;

                // Items[0] is taken as the reply; with no messages the text is empty and no action
                // is parsed.
                var text = messages.Items.Count == 0 ? string.Empty : messages.Items[0].PrintContent();
                // Example: "Hello there\n|Wave|" gives startIndex 12 and endIndex 17, so
                // Substring(13, 4) is "Wave". The spoken text becomes "Hello there" after the
                // trailing newline is trimmed.
                var startIndex = text.IndexOf('|');
                if (startIndex != -1)
                {
                    var endIndex = text.LastIndexOf('|');
                    if (endIndex > startIndex
                        && AICharacterAction.TryParse(text.Substring(startIndex + 1, endIndex - startIndex - 1), out var characterAction))
                    {
                        _receivedAction = characterAction;
                    }

                    // With a single '|', no action is parsed, but the text is still cut at that
                    // character.
                    text = text.Substring(0, startIndex).TrimEnd('\n');
                }

                // The whole reply is passed as both the partial and the delta text, marked as
                // last.
                OnTextContentReceived(text, text, true);

                await SendTextToSpeechTask;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (RestException rEx)
            {
                Debug.LogError($"response code: {rEx.Response.Code}. Message: {rEx.Message}");
                throw;
            }
            catch (Exception e)
            {
                Debug.LogError($"[{nameof(RunAsync)}] {e.GetType()} Exception caught: {e.Message} {e.StackTrace}");
                throw;
            }
        }

        public event Action<AICharacterAction> ActionReceived;

        protected override void OnStartedReceivingAudio()
        {
            base.OnStartedReceivingAudio();

            // The action fires only when audio playback begins, so the character reacts together
            // with the speech.
            if (_receivedAction != null)
            {
                ActionReceived?.Invoke(_receivedAction.Value);
            }
        }

        private async Task OnStreamCallback(IServerSentEvent sentEvent)
        {
            // Each stream event is handled on the Unity main thread.
            await Awaiters.UnityMainThread;

            var jObject = JObject.Parse(sentEvent.ToJsonString());
            // Only events with a "content" array are handled; an empty array is ignored.
            if (TryGetContent(jObject, out var content))
            {
                var jArray = (JArray)content;
                if (jArray.Count == 0)
                {
                    return;
                }

                // Full text so far is the first content item's text value.
                var partialText = jArray[0]["text"]["value"].ToString();
                var deltaText = GetDeltaText(jObject);
                var isLast = DetermineCompletion(jObject);

                OnTextReceived(partialText, deltaText, isLast);
            }
        }

        /// <summary>
        /// Returns null when the event has no "delta". Appending null to the builder adds nothing.
        /// </summary>
        private string GetDeltaText(JObject jObject)
        {
            if (!jObject.TryGetValue("delta", out var deltaToken))
            {
                return null;
            }

            var deltaText  = ((JArray)deltaToken["content"])[0]["text"]["value"].ToString();
            return deltaText;
        }

        private bool TryGetContent(JObject jObject, out JToken content)
        {
            content = null;
            return jObject.TryGetValue("content", out content);
        }

        /// <summary>
        /// Only a "thread.message" object that carries "completed_at" counts as the final event.
        /// </summary>
        private bool DetermineCompletion(JObject jObject)
        {
            if (!jObject.TryGetValue("object", out var objectToken) || objectToken.ToString() != "thread.message")
            {
                return false;
            }

            return jObject.ContainsKey("completed_at");
        }

        /// <summary>
        /// The order of checks matters. Closing an action is checked first, then opening one, and
        /// while inside an action text is dropped.
        /// </summary>
        private void OnTextReceived(string partialText, string deltaText ,bool isLast)
        {
            if (ReceivedEndOfAction(partialText))
            {
                OnEndOfActionReceived(partialText);
                return;
            }

            // Start detection is skipped on the final event. Its full text still contains the '|'
            // characters, and this lets the finished text be delivered instead of opening a new
            // action.
            if (!isLast && ReceivedStartOfAction(partialText, out var startIndex))
            {
                OnStartOfActionReceived(startIndex);
                return;
            }

            if (_receivingAction)
            {
                return;
            }

            // On the last event the builder already holds every delta, so nothing is added. The
            // builder keeps only text streamed outside actions, so the action never reaches
            // speech.
            if(!isLast) _partialTextBuilder.Append(deltaText);
            partialText = _partialTextBuilder.ToString();
            OnTextContentReceived(partialText, deltaText, isLast);
        }

        private void OnEndOfActionReceived(string text)
        {
            // Example: with partial text "Hi |Nod|" and a start index of 3, Substring(4, 8 - 3 -
            // 2) yields "Nod". This relies on the closing '|' being the last character.
            var actionString = text.Substring(_startIndexOfReceivedAction + 1, text.Length - _startIndexOfReceivedAction - 2);
            if (AICharacterAction.TryParse(actionString, out var characterAction))
            {
                _receivedAction = characterAction;
            }

            _receivingAction = false;
        }

        private bool ReceivedEndOfAction(string text)
        {
            // The end of an action is detected when the accumulated text ends in '|' while an
            // action is open.
            return _receivingAction && text[text.Length - 1] == '|';
        }

        private void OnStartOfActionReceived(int index)
        {
            _startIndexOfReceivedAction = index;
            _receivingAction = true;
        }

        private bool ReceivedStartOfAction(string text, out int index)
        {
            index = -1;

            if (_receivingAction)
            {
                return false;
            }

            // LastIndexOf finds the newest '|' in the accumulated text, and that position marks
            // where the action begins.
            index = text.LastIndexOf('|');
            return index != -1;
        }
    }
}
