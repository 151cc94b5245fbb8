/*
 * Edits the AI character behind the node currently selected in the scenario editor. Initialize
 * must run first: it caches the selected node's data entry, reads the matching character from the
 * builder, and fills the header, name, backstory, voice dropdown and five personality sliders. The
 * public On...Changed handlers then send each edit back to the builder under the entry's
 * identifier. The name handler also sets the entry title, which renames the node header through
 * TitleChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Echo.AI;
using Echo.Platform;
using Echo.Scenario;
using Echo.Shared;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Echo.Create.UI
{
    public class CreateCharacterInformationPage : MonoBehaviour
    {
        [Header("Header Components")]
        [SerializeField] private TMP_Text _characterTypeName;
        [SerializeField] private Image _characterTypeImage;
    
        [Header("Value Components")]
        [SerializeField] private TMP_InputField _characterNameInput;
        [SerializeField] private TMP_Dropdown _characterVoiceDropdown;
        [SerializeField] private TMP_InputField _characterBackstoryInput;

        [Header("Personality Sliders")]
        [SerializeField] private Slider _opennessSlider;
        [SerializeField] private Slider _orderlinessSlider;
        [SerializeField] private Slider _sociabilitySlider;
        [SerializeField] private Slider _kindnessSlider;
        [SerializeField] private Slider _stabilitySlider;

        [Header("Manager References")] [SerializeField]
        private ScenarioEditorUIManager _manager;
        private AICharacterCreateDataEntry _dataEntry;
        private AICharacterPersonality _personality;
    
        public void Initialize()
        {
            var node = _manager.NodeEditor.SelectedNode;
            // The cast throws InvalidCastException if the selected node's entry is not an
            // AICharacterCreateDataEntry, so this page works only for AI character nodes.
            _dataEntry = (AICharacterCreateDataEntry)node.DataEntry;
        
            var characterData = _manager.NodeEditor.builder.GetAICharacter(_dataEntry.Identifier);
        
            InitializeHeader(characterData);
            InitializeBody(characterData);
        }

        private void InitializeHeader(AICharacterData characterData)
        {
            _characterTypeName.text = characterData.characterContent.type.ToString();

            // The type image comes from the entry's thumbnail, not from the character data. The
            // entry manager sets that thumbnail from the preview model icon for the character's
            // type.
            var typeImage = _dataEntry.thumbnail.TextureToSprite();
            _characterTypeImage.sprite = typeImage;
        }

        private void InitializeBody(AICharacterData characterData)
        {
            // The WithoutNotify setters fill the fields without raising their change events, so
            // loading the page does not count as an edit.
            _characterNameInput.SetTextWithoutNotify(characterData.characterContent.name);
            _characterBackstoryInput.SetTextWithoutNotify(characterData.characterContent.backstory);
        
            InitializeVoiceDropdown(characterData);
            InitializePersonalitySliders(characterData);
        }

        private void InitializeVoiceDropdown(AICharacterData characterData)
        {
            _characterVoiceDropdown.ClearOptions();
            
            var subscriptionTier = EchoCreate.licensing.GetSubscriptionTier();
            // Only voices allowed by the current subscription tier are offered, so dropdown
            // indexes refer to this filtered array.
            var voices = EchoCreate.ai.LoadedVoiceData.ConformSubscription(subscriptionTier).ToArray();
            
            // If the tier allows no voices, a single placeholder option is added and selected so
            // the dropdown is never empty.
            if (voices.Length == 0)
            {
                _characterVoiceDropdown.AddOptions(new List<string> { "Missing Data" });
                _characterVoiceDropdown.SetValueWithoutNotify(0);
                return;
            }
            
            var voiceOptions = voices.Select(voice => voice.name).ToList();
            _characterVoiceDropdown.AddOptions(voiceOptions);

            var dataVoice = characterData.characterContent.voiceIdentifier;

            // FindIndex returns -1 when the stored voice is not in the filtered list, and the
            // clamp then selects the first voice. Example: with voices [A, B, C] and stored B the
            // index is 1. A stored voice outside the tier gives -1, which becomes 0.
            var voiceIndex = Array.FindIndex(voices, voice => voice.voiceIdentifier == dataVoice);
            voiceIndex = Mathf.Max(0, voiceIndex);

            _characterVoiceDropdown.SetValueWithoutNotify(voiceIndex);
        }

        private void InitializePersonalitySliders(AICharacterData characterData)
        {
            // The personality is cached so each slider handler can change one trait and send the
            // whole set. The other traits keep the values loaded here or set by earlier slider
            // moves.
            _personality = characterData.characterContent.personality;
        
            _opennessSlider.SetValueWithoutNotify(_personality.openness);
            _orderlinessSlider.SetValueWithoutNotify(_personality.orderliness);
            _sociabilitySlider.SetValueWithoutNotify(_personality.sociability);
            _kindnessSlider.SetValueWithoutNotify(_personality.kindness);
            _stabilitySlider.SetValueWithoutNotify(_personality.stability);
        }
        
        public void OnCharacterNameChanged(string value)
        {
            _manager.NodeEditor.builder.UpdateAICharacterName(_dataEntry.Identifier, value);
            // Setting title raises TitleChanged only when the old title was non-empty and
            // different, and that updates the header in CreateAICharacterNode.
            _dataEntry.title = value;
        }
        
        public void OnCharacterVoiceChanged(int value)
        {
            var voice = EchoCreate.ai.LoadedVoiceData[value];
            _manager.NodeEditor.builder.UpdateAICharacterVoice(_dataEntry.Identifier, voice);
        }
        
        public void OnCharacterBackstoryChanged(string value)
        {
            _manager.NodeEditor.builder.UpdateAICharacterBackstory(_dataEntry.Identifier, value);
        }
        
        public void OnOpennessChanged(float newValue)
        {
            // Slider values are rounded to whole numbers. Mathf.RoundToInt sends halves to the
            // even neighbour, so 3.6 becomes 4 and 2.5 becomes 2.
            var roundedValue = Mathf.RoundToInt(newValue);
            _personality.openness = roundedValue;
            _manager.NodeEditor.builder.UpdateAICharacterPersonality(_dataEntry.Identifier, _personality);
        }

        public void OnOrderlinessChanged(float newValue)
        {
            var roundedValue = Mathf.RoundToInt(newValue);
            _personality.orderliness = roundedValue;
            _manager.NodeEditor.builder.UpdateAICharacterPersonality(_dataEntry.Identifier, _personality);
        }

        public void OnSociabilityChanged(float newValue)
        {
            var roundedValue = Mathf.RoundToInt(newValue);
            _personality.sociability = roundedValue;
            _manager.NodeEditor.builder.UpdateAICharacterPersonality(_dataEntry.Identifier, _personality);
        }

        public void OnKindnessChanged(float newValue)
        {
            var roundedValue = Mathf.RoundToInt(newValue);
            _personality.kindness = roundedValue;
            _manager.NodeEditor.builder.UpdateAICharacterPersonality(_dataEntry.Identifier, _personality);
        }

        public void OnStabilityChanged(float newValue)
        {
            var roundedValue = Mathf.RoundToInt(newValue);
            _personality.stability = roundedValue;
            _manager.NodeEditor.builder.UpdateAICharacterPersonality(_dataEntry.Identifier, _personality);
        }
    }
}
