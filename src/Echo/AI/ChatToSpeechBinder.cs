/*
 * Streams a chat completion from OpenAI and feeds the growing text into the base class's
 * text-to-speech pipeline. Each streamed chunk is appended to a buffer and passed on together with
 * the accumulated text, and the chunk carrying a finish reason is reported as complete. After the
 * stream ends, the call waits for the base class's speech task to exist and then awaits it.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using OpenAI;
using OpenAI.Assistants;
using OpenAI.Chat;
using UnityEngine;

namespace Echo.AI
{
    public class ChatToSpeechBinder : TextToSpeechRequestBinder
    {
        private readonly StringBuilder _partialTextBuilder = new StringBuilder();

        public ChatToSpeechBinder(AssistantResponse assistant, AISystem system, string voiceId) : base(assistant, system, voiceId)
        {
        }

        public async Task StreamChatCompletionAsync(ChatRequest chatRequest, CancellationToken cancellationToken)
        {
            // The buffer is cleared and the base request started before streaming, so each request
            // begins from empty text.
            _partialTextBuilder.Clear();
            OnRequestStart(cancellationToken);

            try
            {
                await OpenAIClient.ChatEndpoint.StreamCompletionAsync(chatRequest, OnStreamCallback, false, cancellationToken);

                // Polls every TaskDelayMilliseconds until the base class has created the speech
                // task.
                while (SendTextToSpeechTask == null)
                {
                    await Task.Delay(TaskDelayMilliseconds, cancellationToken);
                }

                await SendTextToSpeechTask;
            }
            catch (OperationCanceledException)
            {
                // Cancellation reaches the caller; any other error is only logged.
                throw new OperationCanceledException();
            }
            catch (Exception e)
            {
                Debug.LogError($"[StreamThreadRunAsync] Exception: {e.Message}");
            }
        }

        private Task OnStreamCallback(ChatResponse response)
        {
            Choice choice = response.FirstChoice;
            bool isComplete = !string.IsNullOrEmpty(choice.FinishReason);
            // The finishing chunk adds no content: null goes out as the new part, together with
            // the full text.
            string partialResponse = !isComplete ? choice.Delta.Content : null;

            if (!isComplete)
            {
                _partialTextBuilder.Append(partialResponse);
            }

            string partialText = _partialTextBuilder.ToString();

            OnTextContentReceived(partialText, partialResponse, isComplete);

            return Task.CompletedTask;
        }
    }
}
