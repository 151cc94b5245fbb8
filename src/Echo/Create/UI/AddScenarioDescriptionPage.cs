/*
 * Fills the title and description inputs of the wizard's description page when it becomes active.
 * The text comes either from defaults captured in Awake or from the selected template's metadata.
 * HasTextInitialized stops a later enable from overwriting what the user typed. The wizard's reset
 * event clears both inputs and the flag, so the next enable fills them again.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Echo.Create.UI
{
    /// <summary>
    /// Contains behaviour that corresponds to the description page of the add scenario wizard.
    /// </summary>
    public class AddScenarioDescriptionPage : MonoBehaviour
    {
        #region Fields

        [Header("Renderers")]
        [SerializeField]
        private TMP_InputField _titleInput = null;

        [SerializeField]
        private TMP_InputField _descriptionInput = null;

        [Header("Manager references")]
        [SerializeField]
        private AddScenarioWizard _wizard = null;

        [SerializeField]
        private ScenarioBrowserManager _scenarioBrowserManager = null;

        private string _defaultTitle = null;

        private string _defaultDescription = null;

        /// <summary>
        /// Whether this page is displaying predetermined text.
        /// </summary>
        public bool HasTextInitialized { get; private set; } = false;

        #endregion

        #region Methods

        private void Awake()
        {
            // Captures the text the inputs hold before any code changes it; these become the
            // values used when no template is chosen.
            _defaultTitle = _titleInput.text;
            _defaultDescription = _descriptionInput.text;
        }

        private void OnEnable()
        {
            _wizard.OnResetWizard += ResetPage;

            // Select the title input by default.
            _titleInput.Select();

            // Once initialized, the inputs keep the user's edits across disable and enable until
            // ResetPage clears the flag.
            if (HasTextInitialized)
                return;

            string templateIdentifier = _wizard.Data.templateIdentifier;

            // An empty identifier and the marker string both mean no template, so the defaults
            // captured in Awake are restored.
            if (string.IsNullOrEmpty(templateIdentifier) || templateIdentifier == "[NO TEMPLATE]")
            {
                _titleInput.text = _defaultTitle;
                _descriptionInput.text = _defaultDescription;
                HasTextInitialized = true;
                return;
            }

            // Looks the template up by scenario identifier in the browser manager's list; Find
            // returns null when nothing matches.
            ScenarioEntry templateEntry = _scenarioBrowserManager.templateScenarioEntryList.Find(entry =>
                entry.data.scenarioIdentifier == templateIdentifier);

            if (templateEntry != null)
            {
                // Initialize title and description 
                _titleInput.text = templateEntry.data.scenarioContent.meta.title;
                _descriptionInput.text = templateEntry.data.scenarioContent.meta.description;
            }
            else
            {
                Debug.LogError($"Could not find template entry with identifier {templateIdentifier}");
            }

            // Also set when the lookup failed, so the error is logged once and the inputs stay as
            // they were until the next reset.
            HasTextInitialized = true;
        }

        /// <summary>
        /// Resets the page to its default state.
        /// </summary>
        private void ResetPage()
        {
            // Blanks the inputs; because the flag is cleared below, the next OnEnable refills them
            // from the defaults or the template.
            _titleInput.text = "";
            _descriptionInput.text = "";
            HasTextInitialized = false;
        }

        #endregion
    }
}
