using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using Echo.Example;
using Echo.Shared.AI;
using Newtonsoft.Json.Linq;
using OpenAI;
using OpenAI.Assistants;
using OpenAI.Audio;
using OpenAI.Threads;
using UnityEngine;
using Xunit;

namespace Echo.Tests.AI
{
    public class DialogueTests : BackendTestBase
    {
        private class Receiver : MonoBehaviour, IDialogueCallbackReceiver
        {
            public readonly List<string> calls = new List<string>();
            public readonly List<AudioClip> clips = new List<AudioClip>();

            public void OnExchangeStarted(MessageType messageType) => calls.Add("started " + messageType);
            public void OnAudioMessageTranscriptionReceived(string text) => calls.Add("heard " + text);
            public void OnPartialTextReceived(string partialText) => calls.Add("partial " + partialText);
            public void OnPartialAudioReceived(AudioClip partialClip) => clips.Add(partialClip);
            public void OnActionRequestReceived(JObject data) => calls.Add("action");
            public void OnCompleteTextReceived(string text) => calls.Add("complete " + text);
            public void OnExchangeCompleted() => calls.Add("completed");
        }

        [Fact]
        public void TextAndSpeechDialoguesStreamTheCharacterReplyToItsReceivers()
        {
            GameObject app = Start(AppRoots.BuildExplore());
            SignIn(app.GetComponent<AuthenticationSystem>(), ANNA_TOKEN);
            UserInOrganization user = app.GetComponent<AuthenticationSystem>().currentUser;
            var configuration = ScriptableObject.CreateInstance<OpenAIConfiguration>();
            configuration.ApiKey = user.organization_content.openAiKey;
            var client = new OpenAIClient(configuration);
            AssistantResponse assistant = Await(client.AssistantsEndpoint.CreateAssistantAsync(new CreateAssistantRequest(name: "guide")));
            ThreadResponse thread = Await(client.ThreadsEndpoint.CreateThreadAsync());
            var receiver = new GameObject("Character").AddComponent<Receiver>();
            AICharacterAPI.AddCallbackReceiver(assistant.Id, receiver);
            JObject Parameters() => new JObject
            {
                ["api_key"] = configuration.ApiKey,
                ["thread_id"] = thread.Id,
                ["assistant_id"] = assistant.Id,
                ["voice_id"] = "gUABw7pXQjhjt0kNFBTF",
                ["language"] = "en"
            };

            Await(AICharacterAPI.CreateDialogueAsync(user.streaming_api_url + "thread_run/text", "Where is the valve?",
                Parameters(), CancellationToken.None).AsTask());

            Assert.Equal(new[] { "started TEXT", "partial You ", "partial You said: ", "partial You said: Where ",
                "partial You said: Where is ", "partial You said: Where is the ", "partial You said: Where is the valve?",
                "complete You said: Where is the valve?", "completed" }, receiver.calls);
            Assert.NotEmpty(receiver.clips);
            ListResponse<MessageResponse> messages = Await(client.ThreadsEndpoint.ListMessagesAsync(thread.Id));
            Assert.Equal("You said: Where is the valve?", messages.Items[0].PrintContent());

            receiver.calls.Clear();
            AudioEndpoint.QueueTranscription("Open it.");
            AudioClip recording = AudioClip.Create("Recording", 44100, 1, 44100, false);
            Await(AICharacterAPI.CreateDialogueAsync(user.streaming_api_url + "thread_run/audio", recording,
                Parameters(), CancellationToken.None).AsTask());

            Assert.Equal("started AUDIO", receiver.calls[0]);
            Assert.Contains("heard Open it.", receiver.calls);
            Assert.Contains("complete You said: Open it.", receiver.calls);

            AICharacterAPI.RemoveCallbackReceiver(assistant.Id, receiver);
        }

        private static T Await<T>(Task<T> task)
        {
            EngineLoop.RunUntil(() => task.IsCompleted, 500);
            return task.Result;
        }

        private static void Await(Task task)
        {
            EngineLoop.RunUntil(() => task.IsCompleted, 500);
            task.GetAwaiter().GetResult();
        }
    }
}
