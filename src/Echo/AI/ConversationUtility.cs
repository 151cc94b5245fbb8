/*
 * Turns AI reply text into speech and prepares that text for speaking. RemoteAIResponse holds one
 * reply and fills its AudioClip through ElevenLabs or OpenAI text-to-speech, setting IsLoaded only
 * when a clip is produced. ConversationUtility supplies the shared ElevenLabs model, a map from
 * ElevenLabs voice ids to OpenAI voices, clip concatenation for streamed audio, a
 * sentence-boundary search on StringBuilders and small text clean-ups.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ElevenLabs;
using ElevenLabs.TextToSpeech;
using Newtonsoft.Json.Linq;
using OpenAI;
using OpenAI.Assistants;
using OpenAI.Audio;
using OpenAI.Models;
using Newtonsoft.Json;
using UnityEngine;

namespace Echo.AI
{
    public class RemoteAIResponse
    {
        /// <summary>
        /// When null, no VoiceSettings object is built for the ElevenLabs request.
        /// </summary>
        private readonly int? _stability;
        
        public bool IsLoaded { get; private set; } = false;
        public AudioClip Clip { get; private set; } = null;
        public string Text { get; private set; } = null;
        
        public RemoteAIResponse(string text, int? stability = null)
        {
            Text = text;
            IsLoaded = false;
            Clip = null;
            _stability = stability;
        }

        /// <summary>
        /// Each guard logs and returns with IsLoaded still false; a failing request throws out of
        /// the await and also leaves IsLoaded false.
        /// </summary>
        public async Awaitable LoadAsync(ElevenLabsClient client, ElevenLabs.Voices.Voice voice)
        {
            if (client == null)
            {
                Debug.Log("Could not load remote AI response. ElevenLabs client is null.");
                return;
            }
            if (voice == null)
            {
                Debug.Log("Could not load remote AI response. ElevenLabs voice is null.");
                return;
            }
            if (Text == null)
            {
                Debug.Log("Could not load remote AI response. Text is null.");
                return;
            }
            
            ElevenLabs.Voices.VoiceSettings settings = null;
            // Stability is replaced and the voice's other settings are copied; a voice without
            // settings gets no override even when stability is set.
            if (_stability != null && voice.Settings != null)
            {
                settings = new ElevenLabs.Voices.VoiceSettings(
                    (float)_stability,
                    voice.Settings.SimilarityBoost,
                    voice.Settings.Style,
                    voice.Settings.SpeakerBoost,
                    voice.Settings.Speed);
            }
            var model     = ConversationUtility.TurboV2_5_Model;
            var request   = new TextToSpeechRequest(
                voice: voice,
                text: Text,
                outputFormat: OutputFormat.Mp3_44100_128,
                voiceSettings: settings,
                model: model);
            var voiceClip = await client.TextToSpeechEndpoint.TextToSpeechAsync(request);
            Clip          = voiceClip.AudioClip;
            IsLoaded      = true;
        }
        
        /// <summary>
        /// Streamed audio arrives through the callback as several clips, which CombineAudio joins;
        /// if no clip arrives, CombineAudio throws on the empty list.
        /// </summary>
        public async Awaitable LoadAsync(OpenAIClient client, Voice voice)
        {
            var clips = new List<AudioClip>();
            if (client == null || Text == null)
            {
                Debug.Log("Could not load remote AI response. One of required parameters is null.");
                return;
            }
            
            var request = new SpeechRequest(Text, Model.TTS_1, voice);
            await client.AudioEndpoint.GetSpeechAsync(request, clip => clips.Add(clip.AudioClip));

            var combinedClip = ConversationUtility.CombineAudio(clips);
            Clip = combinedClip;
            IsLoaded = true;
        }
        
        /// <summary>
        /// A single shared instance, so any change to its state is seen by every user.
        /// </summary>
        public static readonly RemoteAIResponse Missing = new("Missing");
    }
    
    public static class ConversationUtility
    {
        public static readonly ElevenLabs.Models.Model TurboV2_5_Model = new("eleven_turbo_v2_5");
        
        private const string endOfSentences = ".!?";

        /// <summary>
        /// Lets a character's ElevenLabs voice id choose an OpenAI speech voice.
        /// </summary>
        private static readonly Dictionary<string, Voice> ElevenLabsVoiceIdToSpeechVoice = new Dictionary<string, Voice>
        {
            {"eQIVHCAcQuAFeJps0K5l", Voice.Onyx},
            {"gUABw7pXQjhjt0kNFBTF", Voice.Echo},
            {"YUdpWWny7k5yb4QCeweX", Voice.Nova},
            {"Xb7hH8MSUJpSbSDYk0k2", Voice.Shimmer}
        };
        
        /// <summary>
        /// Ids not in the map fall back to Voice.Fable.
        /// </summary>
        public static Voice GetSpeechVoiceFromElevenLabsVoiceId(string elevenLabsVoiceId)
        {
            return ElevenLabsVoiceIdToSpeechVoice.GetValueOrDefault(elevenLabsVoiceId, Voice.Fable);
        }

        /// <summary>
        /// Serialises the assistant to single-line JSON without its instructions and
        /// response_format fields; removing a key that is absent has no effect.
        /// </summary>
        public static string AsCompactJson(this AssistantResponse assistant)
        {
            var jsonObject = JObject.FromObject(assistant);
            jsonObject.Remove("instructions");
            jsonObject.Remove("response_format");
            return jsonObject.ToString(Formatting.None);
        }
        
        /// <summary>
        /// Concatenates clips end to end; the result takes its frequency and channel count from the
        /// first clip, and an empty list throws. For example, stereo clips of 100 and 50 samples
        /// give 300 floats and a 150-sample stereo clip.
        /// </summary>
        public static AudioClip CombineAudio(List<AudioClip> clips)
        {
            int totalLength = 0;
            int frequency = clips[0].frequency;
            int channels = clips[0].channels;
            
            // Find out the total length of the combined clip
            foreach (var clip in clips)
            {
                totalLength += clip.samples * clip.channels;
            }

            // Create an array to hold the combined audio data
            float[] combinedData = new float[totalLength];

            int offset = 0;
            foreach (var clip in clips)
            {
                float[] data = new float[clip.samples * clip.channels];
                clip.GetData(data, 0);

                // Copy data into the combined data array
                for (int i = 0; i < data.Length; i++)
                {
                    combinedData[offset + i] = data[i];
                }

                offset += data.Length;
            }

            AudioClip combinedClip = AudioClip.Create("CombinedClip", totalLength / channels, channels, frequency, false);
            combinedClip.SetData(combinedData, 0);

            return combinedClip;
        }

        private static bool IsEndOfSentence(this char c)
        {
            return endOfSentences.Contains(c);
        }

        /// <summary>
        /// Any terminator anywhere counts, including a dot inside a number.
        /// </summary>
        public static bool ContainsEndOfSentence(this StringBuilder sb)
        {
            for (int i = 0; i < sb.Length; i++)
            {
                if (IsEndOfSentence(sb[i]))
                {
                    return true;
                }
            }
            return false;   
        }
        
        /// <summary>
        /// Scans backwards for the last sentence end. Punctuation followed by a quote or a digit is
        /// skipped, so in Pi is 3.14 the dot is ignored and -1 is returned; a quote right after
        /// punctuation is itself returned, so for Go." Now the result is 3, keeping the quote with
        /// its sentence.
        /// </summary>
        public static int LastIndexOfAnyEndOfSentence(this StringBuilder sb)
        {
            for (int i = sb.Length - 1; i >= 0; i--)
            {
                if (IsEndOfSentence(sb[i]))
                {
                    if (!IsPreceding(sb, i, '"') && !IsPreceding(sb, i, char.IsNumber))
                    {
                        return i;
                    }
                }
                else if (i != 0 && sb[i] == '"')
                {
                    if (IsEndOfSentence(sb[i - 1]))
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Replaces null or empty text with the fallback; whitespace-only text is kept.
        /// </summary>
        public static void EnsureValidText(ref string text, string fallback)
        {
            if (string.IsNullOrEmpty(text))
            {
                text = fallback;
            }
        }
        
        /// <summary>
        /// Cuts the text at its last '|' and trims trailing newlines, so Hello\n|wave becomes
        /// Hello; text without '|' is left unchanged.
        /// </summary>
        public static void RemoveActionFromTextIfNecessary(ref string text)
        {
            var indexOf = text.LastIndexOf('|');
            if (indexOf == -1)
            {
                return;
            }
            text = text.Substring(0, indexOf).TrimEnd('\n');
        }

        /// <summary>
        /// Both overloads test the character right after index and return false at the end of the
        /// builder.
        /// </summary>
        private static bool IsPreceding(this StringBuilder sb, int index, char c)
        {
            if (index + 1 == sb.Length)
            {
                return false;
            }
            return sb[index + 1] == c;
        }

        private static bool IsPreceding(this StringBuilder sb, int index, Func<char, bool> condition)
        {
            if (index + 1 == sb.Length)
            {
                return false;
            }
            return condition.Invoke(sb[index + 1]);
        }
    }
}
