using System.Linq;
using Echo.AI;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using Xunit;

namespace Echo.Tests.AI
{
    public class AIChatTests : EngineTestBase
    {
        [Fact]
        public void TypedTextReachesTheBoardAndTheAnswerIsShownAndExportedFromItsBackup()
        {
            var ai = new GameObject("AI");
            ai.SetActive(false);
            var chat = ai.AddComponent<AIChatSystem>();
            var exporter = ai.AddComponent<AIChatExporter>();
            var board = new GameObject("Board").AddComponent<AIChatMessageBoard>();
            Set(chat, "_messageBoard", board);
            var viewerObject = new GameObject("Viewer");
            viewerObject.SetActive(false);
            var viewer = viewerObject.AddComponent<AIChatViewer>();
            var input = new GameObject("Input").AddComponent<TMP_InputField>();
            Set(viewer, "_messageBoard", board);
            Set(viewer, "_inputField", input);
            Set(viewer, "_messageContainer", viewerObject.transform);
            Set(viewer, "_messagePrefab", new GameObject("Message").AddComponent<TextMeshProUGUI>());
            ai.SetActive(true);
            ChatUser anna = ChatUser.Player("Anna");
            ChatUser sophie = ChatUser.AI("Sophie");
            string typed = null;
            chat.MessageBoard.TextAddedFromUserInput += text => typed = text;
            viewer.SetInputUser(anna);
            viewer.Open();
            viewer.SetAIUser(sophie, "en");
            board.EnableExport(new UserInOrganization { name = "Anna" }, exporter);

            input.onSubmit.Invoke("Hello");
            board.PostMessageAsPlayer(anna, typed);
            board.PostPartialMessageAsAI(sophie, "Hi");
            Assert.True(board.HasPendingPartialText);
            board.PostPartialMessageEndAsAI(sophie, "Hi Anna, how can I help?");
            board.CompleteMessagePromiseIfPossible();

            Assert.Equal(new[] { "Hello", "Hi Anna, how can I help?" }, board.GetAIMessages(sophie).Select(m => m.text));
            Assert.EndsWith(">Sophie</color>: Hi Anna, how can I help?", viewerObject.transform.GetChild(1).GetComponent<TMP_Text>().text);
            board.Clean();
            Assert.False(board.HasMessages);
            JObject export = JObject.Parse(board.ExportChatMessages("playthrough-1"));
            Assert.Equal("Sophie", (string)export["conversations"][0]["character"]);
            Assert.Equal(new[] { "user", "assistant" }, export["conversations"][0]["messages"].Select(m => (string)m["role"]));
            Assert.Null(board.ExportChatMessages("playthrough-2"));
        }
    }
}
