/*
 * Records one character's remote conversation session (assistant, thread and voice ids plus
 * language) in serializable form, with a readable ToString for logging.
 */
using UnityEngine;

namespace Echo.AI
{
    [System.Serializable]
    public struct AICharacterSessionData
    {
        public string               characterName;
        public string               assistantId;
        public string               threadId;
        public string               voiceId;
        public string               language;
        
        /// <summary>
        /// characterName is not required; each of the other four strings must be non-empty.
        /// </summary>
        public bool IsValid()
        {
            return !string.IsNullOrEmpty(assistantId)
                && !string.IsNullOrEmpty(threadId)
                && !string.IsNullOrEmpty(voiceId)
                && !string.IsNullOrEmpty(language);
        }

        public override string ToString()
        {
            return $"name: {characterName} - assistant id: {assistantId} - thread id: {threadId} - voice id: {voiceId} - language: {language}";
        }
    }
}
