using TMPro;
using UnityEngine;
using UnityEngine.Localization;

namespace Echo.Create.UI
{
    /// <summary>
    /// An empty tile that fills the scenario grid up to a full page. The first one tells when the grid is empty,
    /// is loading, or holds no templates for an individual account.
    /// </summary>
    public class EmptyScenarioGridEntry : MonoBehaviour
    {
        [Header("Entry Components")]
        [SerializeField] private TMP_Text _entryText;

        [Header("Localization")]
        [SerializeField] private LocalizedString _noScenariosText;
        [SerializeField] private LocalizedString _loadingText;
        [SerializeField] private LocalizedString _templatesDisabledText;

        /// <param name="scenarioEntryCount">The number of scenarios in the grid.</param>
        /// <param name="index">The index of this tile among the empty tiles.</param>
        public void SetStyleFromListIndex(int scenarioEntryCount, int index)
        {
            LocalizationUtility.SetLocalizedString(_entryText, scenarioEntryCount == 0 && index == 0 ? _noScenariosText : null);
        }

        public void SetLoadingStyle()
        {
            LocalizationUtility.SetLocalizedString(_entryText, _loadingText);
        }

        public void SetTemplateDisabledStyleForIndividualAccounts()
        {
            LocalizationUtility.SetLocalizedString(_entryText, _templatesDisabledText);
        }
    }
}
