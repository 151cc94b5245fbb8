/*
 * AI service contract that exposes ElevenLabs and OpenAI clients, including an Azure GPT-4 client
 * and its configuration, voice lookups by id, the daily interaction limit state with its refresh
 * time, and localized response strings. GetLoadedVoiceById returns a voice directly, while
 * LoadVoiceByIdAsync returns a Task. ILocalizedString wraps a string with a synchronous lookup, an
 * asynchronous lookup and a settable locale override.
 */
using Echo.AI;
using ElevenLabs;
using ElevenLabs.Voices;
using OpenAI;
using System;
using System.Threading.Tasks;
using UnityEngine.Localization;
using UnityEngine.ResourceManagement.AsyncOperations;
using Voice = ElevenLabs.Voices.Voice;

namespace Echo.Shared
{
    public interface IAIDataProvider
    {
        ElevenLabsClient ElevenLabsClient { get; }

        OpenAIClient AzureGPT4Client { get; }
        OpenAIClient OpenAIClient { get; }
        OpenAIConfiguration AzureGPT4Configuration { get; }

        Voice GetLoadedVoiceById(string voiceId);

        Task<Voice> LoadVoiceByIdAsync(string voiceId);

        AICharacterVoice GetLoadedVoiceDataById(string voiceIdentifier);

        bool GetHasReachedDailyAIInteractionLimit();

        DateTime GetInteractionRefreshTime();

        ILocalizedString GetLocalizedResponseString(LocalizedAIResponse response);

    }

    public interface ILocalizedString
    {
        string GetLocalizedString();
        AsyncOperationHandle<string> GetLocalizedStringAsync();
        Locale LocaleOverride { get; set; }
    }
}
