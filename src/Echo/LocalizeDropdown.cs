/*
 * This fills a TMP dropdown with localized option texts. It refills on enable and whenever the
 * selected locale changes while the object is active. The coroutine requests all strings at once,
 * polls every frame until all are done, optionally applies title case, and then rebuilds the
 * options while keeping the selected index. Localizing is true from the start of a refresh until
 * the options are applied.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.ResourceManagement.AsyncOperations;
using TMPro;

namespace Echo
{
    public class LocalizeDropdown : MonoBehaviour
    {
        [Header("References")]
        [SerializeField]
        private TMP_Dropdown _dropdown;
        [SerializeField]
        private LocalizedString[] _options;

        [Header("Settings")]
        [SerializeField]
        [Tooltip("If true, will convert the localized string to Title Case.")]
        private bool _useTitleCasing;

        public bool Localizing { get; private set; }

        private void OnEnable()
        {
            LocalizationSettings.SelectedLocaleChanged += OnSelectedLocaleChanged;

            StartCoroutine(LocalizeDropdownRoutine());
        }

        private void OnDisable()
        {
            LocalizationSettings.SelectedLocaleChanged -= OnSelectedLocaleChanged;
        }

        private void OnSelectedLocaleChanged(Locale locale)
        {
            // Unity cannot start a coroutine on an inactive GameObject, so changes while inactive
            // are left to the next OnEnable.
            if (gameObject.activeInHierarchy)
            {
                StartCoroutine(LocalizeDropdownRoutine());
            }
        }

        private IEnumerator LocalizeDropdownRoutine()
        {
            Localizing = true;

            List<AsyncOperationHandle<string>> operations = new List<AsyncOperationHandle<string>>();

            foreach (LocalizedString option in _options)
            {
                operations.Add(option.GetLocalizedStringAsync());
            }

            // The loop waits until every request has finished, not just the first one.
            while (operations.Any(operation => !operation.IsDone))
            {
                yield return null;
            }

            // Select is lazy; the results are read when ToList runs below.
            IEnumerable<string> localizedStrings = operations.Select(operation => operation.Result);

            if (_useTitleCasing)
            {
                // Lowering first matters because ToTitleCase leaves all-uppercase words unchanged:
                // "HELLO WORLD" becomes "Hello World" only after ToLower.
                localizedStrings = localizedStrings.Select(option => CultureInfo.CurrentCulture.TextInfo.ToTitleCase(option.ToLower()));
            }

            yield return null;

            List<string> optionsList = localizedStrings.ToList();

            // The index, not the text, is kept, so the same position is selected in the new
            // language.
            int value = _dropdown.value;

            _dropdown.ClearOptions();

            _dropdown.AddOptions(optionsList);

            // Restoring the value without notify keeps onValueChanged listeners from firing for
            // the rebuild.
            _dropdown.SetValueWithoutNotify(value);

            Localizing = false;
        }
    }
}
