/*
 * Applies a language to Unity Localization by locale code, either when called directly or
 * automatically after a successful login using the signed-in user's language. Each request runs as
 * a coroutine that first waits for Localization to finish initializing, then searches the
 * available locales and selects the match. If no locale matches, it logs a warning and leaves the
 * current selection unchanged.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

namespace Echo
{
    public class LocalizationSystem : EchoSystem
    {
        AuthenticationSystem _authenticationSystem;

        void Awake()
        {
            _authenticationSystem = EchoApp.GetSharedSystem<AuthenticationSystem>();
            // Without a shared AuthenticationSystem nothing is subscribed, so the language changes
            // only through explicit SetLanguage calls.
            if (_authenticationSystem == null)
            {
                return;
            }

            _authenticationSystem.OnAuthSuccess += OnLoggedIn;
        }

        void OnLoggedIn(string userName)
        {
            var language = _authenticationSystem.currentUser.language;
            SetLanguage(language);
        }

        public void SetLanguage(string languageCode)
        {
            StartCoroutine(SetLanguageWhenReadyRoutine(languageCode));
        }

        public Locale GetLocaleWithCode(string code)
        {
            // Compares codes with exact string equality, so "en" does not match a locale coded
            // "en-US"; returns null when nothing matches.
            foreach (var locale in LocalizationSettings.AvailableLocales.Locales)
            {
                if (locale.Identifier.Code == code)
                {
                    return locale;
                }
            }
            return null;
        }

        IEnumerator SetLanguageWhenReadyRoutine(string languageCode)
        {
            // The locale list is read only after this wait, once the settings are ready.
            yield return LocalizationSettings.InitializationOperation;

            var locale = GetLocaleWithCode(languageCode);
            if (locale == null)
            {
                Debug.LogWarning("Failed to set language to " + languageCode + " because it is not available.");
                yield break;
            }

            LocalizationSettings.SelectedLocale = locale;
            Debug.Log("[LocalizationSystem] Set localization to: " + LocalizationSettings.SelectedLocale?.Identifier.Code);
        }
    }
}
