/*
 * Parses a character action, an action name plus an object name, from JSON text; TryParse logs the
 * text and returns false with a default action instead of throwing when deserialization fails.
 */
using Newtonsoft.Json;
using UnityEngine;

namespace Echo.AI
{
    public struct AICharacterAction
    {
        public string action;
        public string objectName;

        public static bool TryParse(string json, out AICharacterAction action)
        {
            action = new AICharacterAction();
            // Strips every backslash so that escaped quotes become plain JSON quotes; backslashes
            // inside values are dropped as well.
            if (json.Contains('\\'))
            {
                json = json.Replace("\\", string.Empty);
            }
            
            try
            {
                action = JsonConvert.DeserializeObject<AICharacterAction>(json);
                return true;
            }
            catch
            {
                Debug.LogError($"Failed to deserialize AICharacterAction from json: {json}");
                return false;
            }
        }
    }
}
