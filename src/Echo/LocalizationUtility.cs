using System.Collections;
using System.Globalization;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine.Localization;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Echo
{
    public static class LocalizationUtility
    {
        public static void SetLocalizedString(this TMP_Text text, LocalizedString localizedString)
        {
            text.text = localizedString == null || localizedString.IsEmpty ? string.Empty : localizedString.GetLocalizedString();
        }

        /// <summary>
        /// Sets the text once the localized string has loaded.
        /// </summary>
        public static IEnumerator AppendLocalizedStringRoutine(this TMP_Text text, LocalizedString localizedString)
        {
            AsyncOperationHandle<string> handle = localizedString.GetLocalizedStringAsync();
            yield return handle;
            text.text += handle.Result;
        }

        /// <summary>
        /// Appends the localized string to the builder once it has loaded.
        /// </summary>
        public static IEnumerator AppendLocalizedString(this StringBuilder builder, LocalizedString localizedString)
        {
            AsyncOperationHandle<string> handle = localizedString.GetLocalizedStringAsync();
            yield return handle;
            builder.Append(handle.Result);
        }

        public static void AddLocalizedOption(TMP_Dropdown dropdown, LocalizedString localizedString)
        {
            dropdown.options.Add(new TMP_Dropdown.OptionData(localizedString.GetLocalizedString()));
            dropdown.RefreshShownValue();
        }

        /// <summary>
        /// The locale code of a language given as an ISO 639 code (two or three letters, e.g. "nl" or "nld"); the
        /// callers pass it on as a string and to GetLocale, which takes it as a <see cref="LocaleIdentifier"/>.
        /// </summary>
        public static string IdentifierFromISO639(string languageCode)
        {
            CultureInfo culture = CultureInfo.GetCultures(CultureTypes.NeutralCultures).FirstOrDefault(c =>
                string.Equals(c.TwoLetterISOLanguageName, languageCode, System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(c.ThreeLetterISOLanguageName, languageCode, System.StringComparison.OrdinalIgnoreCase));
            return culture != null ? culture.TwoLetterISOLanguageName : languageCode;
        }
    }
}
