/*
 * Builds the entries the create UI offers for the selected scenario. RefreshDataEntries empties
 * the main list, then appends in order: relation link entries for the scenario's spiders, entries
 * for its AI characters, and entries for loaded interactables. The default relation link goes to a
 * separate scenario tool list. GetDataEntry returns the first main-list entry whose identifier
 * matches, or null.
 */
using System.Collections.Generic;
using Echo.Scenario;
using UnityEngine;
using UnityEngine.Localization.Settings;

namespace Echo.Create.UI
{
    public class CreateDataEntryManager : DataEntryManager
    {
        [Header("Scenario Tools")]
        [SerializeField] private Texture2D _spiderIcon;
        
        [Header("Placeholder Thumbnails")]
        [SerializeField] private Texture2D _defaultInteractableTexture;
        
        private readonly List<CreateDataEntry> _createDataEntries = new();
        private readonly List<CreateDataEntry> _scenarioToolDataEntries = new();
        
        public void RefreshDataEntries()
        {
            ClearDataEntries();
            
            LoadDefaultScenarioToolCreateDataEntries();
            LoadScenarioToolCreateDataEntries();
            LoadAICharacterCreateDataEntries();
            LoadInteractableCreateDataEntries();
        }

        public void ClearDataEntries()
        {
            // Only the main list is emptied here; the scenario tool list keeps its entries across
            // refreshes.
            _createDataEntries.Clear();
        }
        
        public CreateDataEntry GetDataEntry(string identifier)
        {
            return _createDataEntries.Find(entry => entry.Identifier == identifier);
        }

        public CreateDataEntry GetScenarioToolDataEntry(ScenarioTool tool)
        {
            // Only the Spider tool has an entry. Any other tool returns null, and so does a spider
            // lookup when no entry matches the fixed identifier.
            if (tool == ScenarioTool.Spider)
                return _scenarioToolDataEntries.Find(entry => entry.Identifier == "1f0cdd48fe104c74b75e3f227e205c87");
            return null;
        }

        private void LoadInteractableCreateDataEntries()
        {
            var interactableData = EchoCreate.interactables.GetLoadedCreationData();
            foreach (var entryData in interactableData)
            {
                var data = EchoCreate.interactables.GetInteractableByIdentifier(entryData.interactableIdentifier);
                // A lookup that returns an empty identifier counts as missing: the error is logged
                // and that interactable gets no entry.
                if (string.IsNullOrEmpty(data.interactableIdentifier))
                {
                    Debug.LogError("Failed to find interactable data for " + entryData.interactableIdentifier);
                    continue;                        
                }
                    
                // The default interactable texture is passed to GetTexture as the fallback for
                // this image file.
                var thumbnail = EchoCreate.images.GetTexture(data.interactableContent.imageFileName, _defaultInteractableTexture);
                    
                var dataEntry = new InteractableCreateDataEntry
                {
                    title = data.interactableContent.title,
                    data = entryData,
                    thumbnail = thumbnail
                };
                _createDataEntries.Add(dataEntry);
            }
        }
        
        private void LoadScenarioToolCreateDataEntries()
        {
            var selectedScenario = EchoCreate.scenarios.SelectedScenario;
            var creationData = EchoCreate.scenarios.GetCreationDataByIdentifier(selectedScenario.scenarioIdentifier);

            var spiderThumbnail = _spiderIcon;

            CreateDataEntry spider;
            foreach (var spiderData in creationData.scenarioContent.spiders)
            {
                // Every spider entry uses the shared relation link label as its title. The
                // spider's own title and identifier go into the create data, and groupId is always
                // -2 here.
                spider = new RelationLinkDataEntry
                {
                    title = CreateDataEntry.RelationLinkLabel,
                    data = new RelationLinkCreateData
                    {
                        title = spiderData.spiderContent.title,
                        groupId = -2,
                        spiderIdentifier = spiderData.spiderIdentifier
                    },
                    thumbnail = spiderThumbnail
                };
                _createDataEntries.Add(spider);
            }
        }
        
        private void LoadAICharacterCreateDataEntries()
        {
            var selectedScenario = EchoCreate.scenarios.SelectedScenario;
            // If no preview settings are loaded, the empty array means no model is found and every
            // character gets a null thumbnail.
            var previewModels = EchoCreate.ai.CharacterPreviewSettings.Value?.PreviewModels ?? new AvatarPreviewModel[0];

            foreach (var characterData in selectedScenario.scenarioContent.aiCharacters)
            {
                var previewModel = System.Array.Find(previewModels, p => p.type == characterData.characterContent.type);

                var dataEntry = new AICharacterCreateDataEntry
                {
                    title = characterData.characterContent.name,
                    data = new AICharacterCreateData
                    {
                        characterIdentifier = characterData.characterIdentifier,
                        characterType = characterData.characterContent.type
                    },
                    thumbnail = previewModel?.icon != null ? previewModel.icon.texture : null
                };
                _createDataEntries.Add(dataEntry);
            }
        }
        
        private void LoadDefaultScenarioToolCreateDataEntries()
        {
            // Load default relation link data entry
            var spider = CreateDefaultSpiderCreateDataEntry();
            // This entry goes to the scenario tool list, not the main list, so GetDataEntry never
            // returns it.
            _scenarioToolDataEntries.Add(spider);
        }
        
        private RelationLinkDataEntry CreateDefaultSpiderCreateDataEntry()
        {
            var spiderThumbnail = _spiderIcon;
            
            return new RelationLinkDataEntry
            {
                title = CreateDataEntry.RelationLinkLabel,
                data = RelationLinkCreateData.Default,
                thumbnail = spiderThumbnail
            };
        }
    }
}
