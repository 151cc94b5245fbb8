// Stand-in for com.rest.elevenlabs: the client with its voices and text-to-speech endpoints, answered in process.
// No voice can be had: every voice id names a voice (kept in memory once fetched) and speech is a silent clip whose
// length follows the text (one second per 15 characters, at least half a second) at the sample rate of the output format.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ElevenLabs.TextToSpeech;
using ElevenLabs.Voices;
using UnityEngine;
using Utilities.WebRequestRest;

namespace ElevenLabs
{
    public sealed class ElevenLabsAuthentication
    {
        public ElevenLabsAuthentication(string apiKey)
        {
            ApiKey = apiKey;
        }

        internal string ApiKey { get; }
    }

    public sealed class ElevenLabsClient
    {
        public ElevenLabsClient(ElevenLabsAuthentication authentication = null)
        {
            string apiKey = authentication?.ApiKey;
            VoicesEndpoint = new VoicesEndpoint(apiKey);
            TextToSpeechEndpoint = new TextToSpeechEndpoint(apiKey);
        }

        public bool EnableDebug { get; set; }

        public VoicesEndpoint VoicesEndpoint { get; }

        public TextToSpeechEndpoint TextToSpeechEndpoint { get; }
    }

    public enum OutputFormat
    {
        Mp3_44100_128,
        PCM_24000
    }

    public enum CacheFormat
    {
        None,
        Ogg
    }

    public sealed class VoiceClip
    {
        internal VoiceClip(string text, AudioClip audioClip)
        {
            Text = text;
            AudioClip = audioClip;
        }

        internal string Text { get; }

        public AudioClip AudioClip { get; }
    }

    internal static class ElevenLabsService
    {
        private static readonly Dictionary<string, Voice> _voices = new Dictionary<string, Voice>();

        /// <summary>Reaches the service a frame later, as a web request would; a call without a key is refused (401).</summary>
        internal static async Task ReachAsync(string apiKey, string url, CancellationToken cancellationToken)
        {
            await Task.Yield();
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrEmpty(apiKey))
            {
                throw new RestException(new Response(url, "GET", false, 401, "{\"detail\":{\"status\":\"invalid_api_key\"}}"));
            }
        }

        internal static Voice GetVoice(string voiceId)
        {
            lock (_voices)
            {
                if (!_voices.TryGetValue(voiceId, out Voice voice))
                {
                    voice = new Voice(voiceId, voiceId, new VoiceSettings(0.5f, 0.75f, 0f, true, 1f));
                    _voices.Add(voiceId, voice);
                }

                return voice;
            }
        }

        internal static AudioClip Speak(string text, int frequency)
        {
            int samples = Mathf.Max(frequency / 2, Mathf.RoundToInt((text ?? string.Empty).Length / 15f * frequency));
            return AudioClip.Create("speech", samples, 1, frequency, false);
        }
    }
}

namespace ElevenLabs.Models
{
    public sealed class Model
    {
        public Model(string id)
        {
            Id = id;
        }

        public string Id { get; }

        public override string ToString() => Id;
    }
}

namespace ElevenLabs.Voices
{
    public sealed class VoicesEndpoint
    {
        private readonly string _apiKey;

        internal VoicesEndpoint(string apiKey)
        {
            _apiKey = apiKey;
        }

        public async Task<Voice> GetVoiceAsync(string voiceId, bool withSettings = false, CancellationToken cancellationToken = default)
        {
            await ElevenLabsService.ReachAsync(_apiKey, $"https://api.elevenlabs.io/v1/voices/{voiceId}", cancellationToken);
            if (string.IsNullOrEmpty(voiceId))
            {
                throw new ArgumentNullException(nameof(voiceId));
            }

            return ElevenLabsService.GetVoice(voiceId);
        }
    }

    public sealed class Voice
    {
        internal Voice(string id, string name, VoiceSettings settings)
        {
            Id = id;
            Name = name;
            Settings = settings;
        }

        public string Id { get; }

        public string Name { get; }

        public VoiceSettings Settings { get; }
    }

    public sealed class VoiceSettings
    {
        public VoiceSettings(float stability = 0.75f, float similarityBoost = 0.75f, float style = 0.45f, bool speakerBoost = true, float speed = 1f)
        {
            Stability = stability;
            SimilarityBoost = similarityBoost;
            Style = style;
            SpeakerBoost = speakerBoost;
            Speed = speed;
        }

        public float Stability { get; }

        public float SimilarityBoost { get; }

        public float Style { get; }

        public bool SpeakerBoost { get; }

        public float Speed { get; }
    }
}

namespace ElevenLabs.TextToSpeech
{
    public sealed class TextToSpeechEndpoint
    {
        private readonly string _apiKey;

        internal TextToSpeechEndpoint(string apiKey)
        {
            _apiKey = apiKey;
        }

        public async Task<VoiceClip> TextToSpeechAsync(TextToSpeechRequest request, CancellationToken cancellationToken = default)
        {
            await ElevenLabsService.ReachAsync(_apiKey, $"https://api.elevenlabs.io/v1/text-to-speech/{request.Voice?.Id}", cancellationToken);
            int frequency = request.OutputFormat == OutputFormat.PCM_24000 ? 24000 : 44100;
            return new VoiceClip(request.Text, ElevenLabsService.Speak(request.Text, frequency));
        }
    }

    public sealed class TextToSpeechRequest
    {
        public TextToSpeechRequest(Voice voice, string text, VoiceSettings voiceSettings = null, OutputFormat outputFormat = OutputFormat.Mp3_44100_128, Models.Model model = null, string previousText = null, CacheFormat cacheFormat = CacheFormat.None)
        {
            Voice = voice;
            Text = text;
            VoiceSettings = voiceSettings ?? voice?.Settings;
            OutputFormat = outputFormat;
            Model = model;
            PreviousText = previousText;
            CacheFormat = cacheFormat;
        }

        internal Voice Voice { get; }

        internal string Text { get; }

        internal VoiceSettings VoiceSettings { get; }

        internal OutputFormat OutputFormat { get; }

        internal Models.Model Model { get; }

        internal string PreviousText { get; }

        internal CacheFormat CacheFormat { get; }
    }
}
