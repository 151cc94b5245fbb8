// Stand-in for com.openai.unity's audio API. No voice can be had: speech is a silent 24 kHz clip whose length follows the text
// (one second per 15 characters, at least half a second). No recogniser either: a transcription returns the texts a test
// queued with QueueTranscription, in order, and an empty text when none is queued.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using OpenAI.Models;
using UnityEngine;

namespace OpenAI.Audio
{
    public sealed class AudioEndpoint : OpenAIBaseEndpoint
    {
        private static readonly ConcurrentQueue<string> _transcriptions = new ConcurrentQueue<string>();

        internal AudioEndpoint(string apiKey) : base(apiKey)
        {
        }

        /// <summary>Stand-in only: the text that the next transcription hears.</summary>
        public static void QueueTranscription(string text) => _transcriptions.Enqueue(text);

        internal static string NextTranscription() => _transcriptions.TryDequeue(out string text) ? text : string.Empty;

        internal static AudioClip Speak(string text, int frequency)
        {
            int samples = Mathf.Max(frequency / 2, Mathf.RoundToInt((text ?? string.Empty).Length / 15f * frequency));
            return AudioClip.Create("speech", samples, 1, frequency, false);
        }

        public async Task<SpeechClip> GetSpeechAsync(SpeechRequest request, Action<SpeechClip> partialClipCallback = null, CancellationToken cancellationToken = default)
        {
            await ReachAsync(cancellationToken);
            var clip = new SpeechClip(Speak(request.Input, 24000));
            partialClipCallback?.Invoke(clip);
            return clip;
        }

        public async Task<AudioClip> CreateSpeechStreamAsync(SpeechRequest request, Action<AudioClip> partialClipCallback, CancellationToken cancellationToken = default)
        {
            await ReachAsync(cancellationToken);
            AudioClip clip = Speak(request.Input, 24000);
            partialClipCallback?.Invoke(clip);
            return clip;
        }

        public async Task<string> CreateTranscriptionTextAsync(AudioTranscriptionRequest request, CancellationToken cancellationToken = default)
        {
            await ReachAsync(cancellationToken);
            return NextTranscription();
        }
    }

    public enum SpeechResponseFormat
    {
        MP3,
        PCM
    }

    public sealed class SpeechRequest
    {
        public SpeechRequest(string input, Model model = null, Voice voice = null, SpeechResponseFormat responseFormat = SpeechResponseFormat.MP3)
        {
            Input = input;
            Model = model ?? Model.TTS_1;
            Voice = voice ?? Voice.Echo;
            ResponseFormat = responseFormat;
        }

        internal string Input { get; }

        internal Model Model { get; }

        internal Voice Voice { get; }

        internal SpeechResponseFormat ResponseFormat { get; }
    }

    public sealed class SpeechClip
    {
        internal SpeechClip(AudioClip audioClip)
        {
            AudioClip = audioClip;
        }

        public AudioClip AudioClip { get; }
    }

    public sealed class AudioTranscriptionRequest
    {
        public AudioTranscriptionRequest(AudioClip audio, string model = null, string prompt = null, float? temperature = null, string language = null)
        {
            Audio = audio;
            Model = model;
            Prompt = prompt;
            Temperature = temperature;
            Language = language;
        }

        internal AudioClip Audio { get; }

        internal string Model { get; }

        internal string Prompt { get; }

        internal float? Temperature { get; }

        internal string Language { get; }
    }
}
