using System;
using Echo.Scenario;
using OpenUtility.DelayedExecution;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Echo.Create.UI
{
    /// <summary>
    /// Contains behaviour that corresponds to the summary page of the add scenario wizard.
    /// </summary>
    public class AddScenarioSummaryPage : MonoBehaviour, ICreateScenarioDisplay
    {
        #region Fields
        
        [Header("Pages")]
        [SerializeField]
        private GameObject _scenarioSummaryPage;

        [SerializeField]
        private CreateScenarioInteractablesList _scenarioInteractablesList;

        [Header("Tabs")]
        [SerializeField]
        private Toggle _scenarioSummaryToggle;

        [SerializeField]
        private Toggle _scenarioInteractablesToggle;

        [Header("Summary Elements")]
        [SerializeField]
        private TMP_InputField _scenarioTitleText;

        [SerializeField]
        private TMP_Text _modelTitleText;
        
        [SerializeField]
        private RawImage _modelThumbnailImage;

        [SerializeField]
        private TMP_InputField _descriptionText;

        [Header("Manager references")]
        [SerializeField]
        private AddScenarioWizard _wizard;

        /// <summary>
        /// The entry which is displayed by the summary page, with all the data 
        /// added in the previous steps.
        /// Null if the Simulation selection page data is not set.
        /// </summary>
        public ScenarioEntry DisplayedEntry { get; private set; }
        #endregion

        #region Methods

        private void OnEnable()
        {
            // Get scenario entry from add scenario data and set info.
            ScenarioEntry scenarioEntry = CreateScenarioEntryFromAddScenarioData(_wizard.Data);
            // The entry is rebuilt from the wizard data on every enable, so each visit gets a
            // fresh identifier and the current title and description.
            SetInfo(scenarioEntry);

            ReloadInteractableEntries();

            // Deferred one frame so the summary tab is switched on after the page has finished
            // activating.
            Execute.NextFrame(FocusScenarioSummary);
        }

        /// <summary>
        /// Ensures that the scenario summary toggle is focused when switching to this page.
        /// </summary>
        private void FocusScenarioSummary()
        {
            _scenarioSummaryToggle.isOn = true;
        }

        /// <summary>
        /// Reloads the entries in the scenario interactables list whenever
        /// switching to this page.
        /// </summary>
        private void ReloadInteractableEntries()
        {
            // Clear the cache before adding tiles so repeated visits do not duplicate them. With
            // no interactables loaded, the list stays empty.
            _scenarioInteractablesList.ClearCachedEntries();
            InteractableData[] interactables = EchoCreate.interactables.GetLoadedInteractables();

            if (interactables.Length < 1)
                return;

            // Create tile entries.
            for (int i = 0; i < interactables.Length; i++)
            {
                Texture2D interactableThumbnail = EchoCreate.images.GetTexture(
                    interactables[i].interactableContent.imageFileName);
                _scenarioInteractablesList.AddTileEntry(interactables[i], interactableThumbnail);
            }
        }

        /// <summary>
        /// Sets the summary info with a specific scenario entry.
        /// </summary>
        /// <param name="scenarioEntry">Scenario entry to take info from</param>
        private void SetInfo(ScenarioEntry scenarioEntry)
        {
            DisplayedEntry = scenarioEntry;

            ScenarioContent scenarioContent = scenarioEntry.data.scenarioContent;

            _scenarioTitleText.text = scenarioContent.meta.title;
            _modelTitleText.text = scenarioEntry.modelName;
            _descriptionText.text = scenarioContent.meta.description;

            // Only an exactly empty description gets this placeholder. The placeholder goes into
            // the input field only; the entry's metadata stays empty.
            if (scenarioContent.meta.description == "")
            {
                _descriptionText.text = "Geen beschrijving beschikbaar.";
            }
            
            _modelThumbnailImage.texture = scenarioEntry.thumbnail;
        }

        /// <summary>
        /// Scenario Summary toggle events.
        /// </summary>
        public void ShowScenarioSummary(bool enabled)
        {
            // Toggle events fire for both on and off. Only the toggle being switched on changes
            // the visible page, so the other toggle's off event cannot hide it.
            if (!enabled)
                return;

            _scenarioSummaryPage.SetActive(true);
            _scenarioInteractablesList.gameObject.SetActive(false);
        }

        /// <summary>
        /// Scenario Interactables toggle events.
        /// </summary>
        /// <param name="enabled"></param>
        public void ShowScenarioInteractables(bool enabled)
        {
            if (!enabled)
                return;

            _scenarioSummaryPage.SetActive(false);
            _scenarioInteractablesList.gameObject.SetActive(true);
        }

        /// <summary>
        /// Refer to CreateScenarioEntry for info on its purpose.
        /// </summary>
        /// <param name="addData">Add Scenario Data to copy from</param>
        /// <returns>CreateScenarioEntry based on wizard data</returns>
        private ScenarioEntry CreateScenarioEntryFromAddScenarioData(AddScenarioData addData)
        {
            ScenarioEntry scenarioEntry = new ScenarioEntry();

            // Find the coupling model from the wizard (We know it exists because it has to be added in the first page of the wizard).
            ModelEntry modelEntry =
                _wizard.modelEntries.Find(e => e.data.modelIdentifier == addData.modelIdentifier);

            // First look for a template entry. No entry means no template was selected.
            ScenarioEntry templateEntry =
                _wizard.templateEntries.Find(e => e.data.scenarioIdentifier == addData.templateIdentifier);

            scenarioEntry.modelName = modelEntry.data.modelContent.title;

            if (templateEntry != null)
            {
                // Each nested level is read into a local, changed, and assigned back: meta into
                // content, content into data, data into entry. Keep this order so that changes
                // still reach the entry if these types are value types.
                ScenarioData scenarioData = templateEntry.data;
                
                // The new scenario should have a unique identifier
                scenarioData.scenarioIdentifier = Guid.NewGuid().ToString("N");
                
                scenarioData.modelIdentifier = addData.modelIdentifier;
                
                ScenarioContent scenarioContent = scenarioData.scenarioContent;
                ScenarioMetaData scenarioMetaData = scenarioContent.meta;
                scenarioMetaData.title = addData.scenarioTitle;
                scenarioMetaData.description = addData.scenarioDescription;
                scenarioContent.meta = scenarioMetaData;
                scenarioData.scenarioContent = scenarioContent;

                scenarioEntry.data = scenarioData;

                // We can assume the template entry has a thumbnail, so we do not have to check if it is null or if it is the default
                scenarioEntry.thumbnail = templateEntry.thumbnail;
            }
            else
            {
                // The new scenario starts from the defaults but with no interactables, AI
                // characters or relations.
                ScenarioData scenarioData = ScenarioData.Default;

                scenarioData.scenarioIdentifier = Guid.NewGuid().ToString("N");
                scenarioData.modelIdentifier = addData.modelIdentifier;

                ScenarioContent scenarioContent = scenarioData.scenarioContent;
                ScenarioMetaData scenarioMetaData = scenarioData.scenarioContent.meta;
                scenarioMetaData.title = addData.scenarioTitle;
                scenarioMetaData.description = addData.scenarioDescription;
                scenarioContent.meta = scenarioMetaData;
                scenarioContent.interactables = new();
                scenarioContent.aiCharacters = new();
                scenarioContent.relations = Array.Empty<RelationData>();
                scenarioData.scenarioContent = scenarioContent;

                scenarioEntry.data = scenarioData;

                Texture2D modelThumbnail =
                    EchoCreate.images.GetTexture(modelEntry.data.modelContent.imageFileName);

                scenarioEntry.thumbnail = modelThumbnail;
            }

            return scenarioEntry;
        }

        #endregion
    }
}
