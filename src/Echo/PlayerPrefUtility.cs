using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace Echo
{
    public static class PlayerPrefUtility
    {
        /// <summary>
        /// Stores the value and tells whether it replaced a different value that was stored before.
        /// </summary>
        public static bool TryUpdateValue(string key, string value, out string previousValue)
        {
            bool hadValue = TryGetString(key, out previousValue);
            PlayerPrefs.SetString(key, value);
            PlayerPrefs.Save();
            return hadValue && previousValue != value;
        }

        public static bool TryGetString(string key, out string value)
        {
            value = PlayerPrefs.GetString(key, null);
            return PlayerPrefs.HasKey(key);
        }

        public static void SetBool(string key, bool value)
        {
            PlayerPrefs.SetInt(key, value ? 1 : 0);
            PlayerPrefs.Save();
        }

        public static bool TryGetBool(string key, out bool value)
        {
            value = PlayerPrefs.GetInt(key, 0) == 1;
            return PlayerPrefs.HasKey(key);
        }

        /// <summary>
        /// Adds a string to the list of strings stored under the key.
        /// </summary>
        public static void AddString(string key, string value)
        {
            List<string> strings = GetStrings(key);
            strings.Add(value);
            SetStrings(key, strings);
        }

        public static void RemoveString(string key, string value)
        {
            List<string> strings = GetStrings(key);
            if (strings.Remove(value))
            {
                SetStrings(key, strings);
            }
        }

        public static List<string> GetStrings(string key)
        {
            if (!TryGetString(key, out string json) || string.IsNullOrEmpty(json))
            {
                return new List<string>();
            }

            return JsonConvert.DeserializeObject<List<string>>(json) ?? new List<string>();
        }

        private static void SetStrings(string key, List<string> strings)
        {
            PlayerPrefs.SetString(key, JsonConvert.SerializeObject(strings));
            PlayerPrefs.Save();
        }
    }
}
