using System.Threading.Tasks;
using CrazyMinnow.SALSA;
using Echo.AI;
using ElevenLabs;
using ElevenLabs.Voices;
using UnityEngine;
using Xunit;

namespace Echo.Tests.AI
{
    public class SpeechTests : EngineTestBase
    {
        [Fact]
        public void RemoteResponseLoadsMp3SpeechOfItsTextOnlyWithClientAndVoice()
        {
            var client = new ElevenLabsClient(new ElevenLabsAuthentication("speech-key"));
            Task<Voice> voiceRequest = client.VoicesEndpoint.GetVoiceAsync("gUABw7pXQjhjt0kNFBTF", true);
            EngineLoop.RunUntil(() => voiceRequest.IsCompleted);
            var shortResponse = new RemoteAIResponse("One moment.");
            var longResponse = new RemoteAIResponse("Let me think about that for a moment, I will be right with you.", 1);
            var voicelessResponse = new RemoteAIResponse("One moment.");

            Awaitable shortLoad = shortResponse.LoadAsync(client, voiceRequest.Result);
            Awaitable longLoad = longResponse.LoadAsync(client, voiceRequest.Result);
            Awaitable voicelessLoad = voicelessResponse.LoadAsync(client, (Voice)null);
            EngineLoop.RunUntil(() => shortLoad.IsCompleted && longLoad.IsCompleted && voicelessLoad.IsCompleted);

            Assert.True(shortResponse.IsLoaded);
            Assert.Equal(44100, shortResponse.Clip.frequency);
            Assert.True(longResponse.Clip.length > shortResponse.Clip.length);
            Assert.False(voicelessResponse.IsLoaded);
        }

        [Fact]
        public void LipSyncAnalysisIsBoostedByTheVoiceSpeechBoost()
        {
            var speaker = new GameObject("Speaker");
            speaker.AddComponent<AudioSource>();
            var plain = speaker.AddComponent<SalsaCustomAudioProcessor>();
            var boosted = new GameObject("Boosted");
            boosted.AddComponent<AudioSource>();
            var boostedProcessor = boosted.AddComponent<SalsaCustomAudioProcessor>();
            var plainSalsa = new GameObject("Skin").AddComponent<Salsa>();
            var boostedSalsa = new GameObject("Skin").AddComponent<Salsa>();

            plain.Initialize(plainSalsa);
            boostedProcessor.Initialize(boostedSalsa, new AICharacterVoice { speechBoost = 1f, volume = 1f });
            float[] samples = { 0.0625f, 0.0625f };
            EngineLoop.SendMessage(plain, "OnAudioFilterRead", samples, 2);
            EngineLoop.SendMessage(boostedProcessor, "OnAudioFilterRead", samples, 2);

            Assert.True(plainSalsa.useExternalAnalysis);
            Assert.Equal(0.0625f, plainSalsa.getExternalAnalysis(), 4);
            Assert.Equal(0.5f, boostedSalsa.getExternalAnalysis(), 4);
        }
    }
}
