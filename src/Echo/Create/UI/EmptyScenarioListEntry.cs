using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace Echo.Create.UI
{
    /// <summary>
    /// An empty row that fills the scenario list up to a full page. The first one tells when the list is empty,
    /// is loading, or holds no templates for an individual account.
    /// </summary>
    public class EmptyScenarioListEntry : MonoBehaviour
    {
        [Header("Entry Components")]
        [SerializeField] private TMP_Text _entryText;
        [SerializeField] private LayoutElement _layoutElement;

        [Header("Localization")]
        [SerializeField] private LocalizedString _noScenariosText;
        [SerializeField] private LocalizedString _noTemplatesText;
        [SerializeField] private LocalizedString _loadingText;
        [SerializeField] private LocalizedString _templatesDisabledText;

        /// <param name="scenarioEntryCount">The number of scenarios in the list.</param>
        /// <param name="index">The index of this entry among the empty entries.</param>
        /// <param name="isTemplateList">Whether the list shows templates.</param>
        public void SetStyleFromListIndex(int scenarioEntryCount, int index, bool isTemplateList)
        {
            LocalizedString emptyListText = isTemplateList ? _noTemplatesText : _noScenariosText;
            LocalizationUtility.SetLocalizedString(_entryText, scenarioEntryCount == 0 && index == 0 ? emptyListText : null);
        }

        public void SetLoadingStyle()
        {
            LocalizationUtility.SetLocalizedString(_entryText, _loadingText);
        }

        public void SetTemplateDisabledStyleForIndividualAccounts()
        {
            LocalizationUtility.SetLocalizedString(_entryText, _templatesDisabledText);
        }

        public void SetEntryHeight(float height)
        {
            _layoutElement.preferredHeight = height;
        }
    }
}
