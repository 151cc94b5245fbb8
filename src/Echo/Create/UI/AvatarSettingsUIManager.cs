/*
 * Drives the AI character settings page of a scenario wizard. It fills the preset, personality
 * slider, backstory, name, description, voice and advanced-feature controls from the wizard's
 * character content, and sends each user edit back through the wizard's Update methods. OnEnable
 * fills the controls for create or edit mode before attaching listeners, so those writes are not
 * handled as user edits; OnDisable detaches the listeners and cancels any running optimization.
 * Backstory text can be sent to a remote optimization request. Its result becomes an unsaved
 * "concept", listed as the last entry of a version dropdown built from the first character's saved
 * backstory versions. A concept flag and the cached concept text are shared by the edit,
 * version-switch, save, undo and wizard-close handlers.
 */
using System;
using System.Linq;
using System.Threading;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

using TMPro;

using Cysharp.Threading.Tasks;

using Newtonsoft.Json.Linq;

using UnityEngine.Localization.Components;
using UnityEngine.Localization;

using Echo.AI;
using Echo.Create.UI;
using Echo.Shared;
using Echo.Shared.AI;
using Echo.Scenario;

using static Utilities.Extensions.ComponentExtensions;

using Object = System.Object;

namespace Echo.Create.UI
{
    public class AvatarSettingsUIManager : MonoBehaviour
    {
        [Header("Manager Components")]
        [SerializeField]
        private ConversationalScenarioWizard _wizard;
        [SerializeField]
        private AvatarPreviewManager _avatarPreview;
        [SerializeField]
        private EnvironmentPreviewManager _environmentPreview;

        [Header("UI Components")]
        [SerializeField]
        private TMP_Dropdown _presetDropdown;
        [SerializeField]
        private Slider _opennessSlider;
        [SerializeField]
        private Slider _orderlinessSlider;
        [SerializeField]
        private Slider _sociabilitySlider;
        [SerializeField]
        private Slider _kindnessSlider;
        [SerializeField]
        private Slider _stabilitySlider;
        [SerializeField]
        private TMP_InputField _backstoryInputField;
        [SerializeField]
        private Scrollbar _backstoryScrollBar;
        [SerializeField]
        private TMP_InputField _nameInputField;
        [SerializeField]
        private TMP_InputField _descriptionInputField;
        [SerializeField]
        private TMP_Dropdown _voiceDropdown;
        [SerializeField]
        private Button _saveButton;

        [Header("Localization")]
        [SerializeField]
        private LocalizedString _fileUploadErrorTitle;
        [SerializeField]
        private LocalizedString _incorrectFileTypeMessage;
        [SerializeField]
        private LocalizedString _fileSizeExceededMessage;
        [SerializeField]
        private LocalizedString _presetBackstroryPlaceholder;
        [SerializeField]
        private LocalizedString _instructorPresetTitle;
        [SerializeField]
        private LocalizedString _customPresetTitle;
        [SerializeField]
        private LocalizedString _overridenBackstoryTitle;
        [SerializeField]
        private LocalizedString _deleteFileTitle;
        [SerializeField]
        private LocalizedString _deleteFileMessage;
        [SerializeField]
        private LocalizedString _deletingFileMessage;
        [SerializeField]
        private LocalizedString _deletedFileMessage;
        [SerializeField]
        private LocalizeStringEvent _backstoryTitleStringEvent;

        [Header("Backstory")]
        [SerializeField]
        private Button _optimizeButton;
        [SerializeField]
        private Button _undoButton;
        [SerializeField]
        private GameObject _loadingIndictator;
        [SerializeField]
        private TMP_Dropdown _backstoryVersionDropdown;

        [Header("Advanced")]
        [SerializeField]
        private TMP_Dropdown _memoryDropdown;
        [SerializeField]
        private TMP_Dropdown _emailDropdown;
        [SerializeField]
        private TMP_Dropdown _internetDropdown;

        /// <summary>
        /// Single placeholder entry used when there is no character or no saved version; paired
        /// with options.Count of 1, it leaves the version dropdown non-interactable.
        /// </summary>
        private static readonly List<string> EmptyVersionDropdownOptions = new List<string> { "-" };

        /// <summary>
        /// Holds only the slider colour components found with the OrgIdentity colour in Awake;
        /// SetPersonalitySliderActiveState toggles these between OrgIdentity and GenericGrey.
        /// </summary>
        private readonly List<SetColorPreset> _sliderColorPresets = new List<SetColorPreset>(10);
        /// <summary>
        /// Wraps OptimizeBackStoryAsync once in Awake; OptimizeBackstory starts it and OnDisable
        /// cancels it.
        /// </summary>
        private ManagedUniTask _optimizationTask;

        /// <summary>
        /// Placeholder text read in Awake, restored when returning to the CUSTOM preset after a
        /// preset has replaced it.
        /// </summary>
        private string _initialBackstoryPlaceholder;
        /// <summary>
        /// Last backstory typed while on CUSTOM; kept while a non-custom preset empties the field,
        /// and written back when CUSTOM is chosen again.
        /// </summary>
        private string _customBackstory;
        /// <summary>
        /// Backstory text captured when optimization starts; null means no undo is pending, and
        /// ResetBackstoryBeforeOptimization relies on that.
        /// </summary>
        private string _backstoryBeforeOptimization;
        /// <summary>
        /// Inspector-assigned title of the backstory section, captured so it can replace the
        /// overridden title again.
        /// </summary>
        private LocalizedString _requiredBackstoryTitle;
        /// <summary>
        /// Slider values the user last set on CUSTOM, restored by SetCustomPresetInterfaceState
        /// after a preset has shown its own values.
        /// </summary>
        private AICharacterPersonality _customPersonality;

        /// <summary>
        /// True while an unsaved concept entry is appended to the version dropdown; cleared on
        /// save, undo, wizard close and create-mode setup.
        /// </summary>
        private bool _hasNewBackstoryConcept;
        /// <summary>
        /// Concept text stored when the user switches from the concept entry to an older version,
        /// so selecting the concept entry again can restore it; null otherwise.
        /// </summary>
        private string _cachedBackstoryConcept;

        private void Awake()
        {
            _requiredBackstoryTitle = _backstoryTitleStringEvent.StringReference;
            // The cast assumes the input field's placeholder is a TMP_Text; the coroutine and
            // SetCustomPresetInterfaceState make the same cast.
            _initialBackstoryPlaceholder = ((TMP_Text)_backstoryInputField.placeholder).text;
            _optimizationTask = ManagedUniTask.FromFunction(OptimizeBackStoryAsync);
            // Subscribed for the object's whole lifetime (Awake to OnDestroy), unlike
            // ScenarioSaved, so concept state is cleared even while this page is disabled.
            _wizard.Closed += OnWizardClosed;

            // Must run before any greying, because greyed presets no longer carry OrgIdentity and
            // a later scan would miss them.
            AddColorPresets(_opennessSlider);
            AddColorPresets(_orderlinessSlider);
            AddColorPresets(_sociabilitySlider);
            AddColorPresets(_kindnessSlider);
            AddColorPresets(_stabilitySlider);
        }

        private void OnDestroy()
        {
            _wizard.Closed -= OnWizardClosed;
        }

        private void OnEnable()
        {
            _avatarPreview.EnableAvatar();
            _avatarPreview.SetCameraFovMode(AvatarPreviewManager.CameraFovModes.combined);
            _avatarPreview.ResetAvatarPreview();

            // Runs before AddListeners so the control writes made during initialization do not
            // reach the change handlers; plain .text assignments in the interface-state methods
            // would otherwise raise OnBackstoryChanged.
            InitializeFromWizardMode();
            AddListeners();
        }

        private void OnDisable()
        {
            // Stops an in-flight optimization so its result is not applied to a hidden page.
            _optimizationTask.CancelIfActive();
            RemoveListeners();
        }

        private void OnWizardClosed()
        {
            // Resets concept tracking so the next time the wizard opens, the first backstory edit
            // starts a new concept.
            _hasNewBackstoryConcept = false;
            _cachedBackstoryConcept = null;
        }

        public void PreviewVoice()
        {
            // The dropdown index maps straight into LoadedVoiceData because
            // InitializeVoiceDropdown builds the options from that same array in the same order.
            AICharacterVoice[] voices = EchoCreate.ai.LoadedVoiceData;
            int index = _voiceDropdown.value;
            AICharacterVoice voice = voices[index];

            AudioClip clip = _wizard.GetPreviewVoiceAudio(voice.voiceIdentifier);

            // No preview is played when the wizard returns no clip for the voice.
            if (clip == null)
            {
                return;
            }

            _avatarPreview.StartPreview(clip, voice.voiceIdentifier);
        }

        private void AddListeners()
        {
            // Attached only while enabled; a save made while this page is hidden does not rebuild
            // its version dropdown.
            _wizard.ScenarioSaved += OnScenarioSaved;

            _presetDropdown.onValueChanged.AddListener(OnPresetChanged);
            _opennessSlider.onValueChanged.AddListener(OnOpennessChanged);
            _orderlinessSlider.onValueChanged.AddListener(OnOrderlinessChanged);
            _sociabilitySlider.onValueChanged.AddListener(OnSociabilityChanged);
            _kindnessSlider.onValueChanged.AddListener(OnKindnessChanged);
            _stabilitySlider.onValueChanged.AddListener(OnStabilityChanged);
            _backstoryInputField.onValueChanged.AddListener(OnBackstoryChanged);
            _backstoryVersionDropdown.onValueChanged.AddListener(OnBackstoryVersionChanged);
            _nameInputField.onValueChanged.AddListener(OnNameChanged);
            _descriptionInputField.onValueChanged.AddListener(OnDescriptionChanged);
            _voiceDropdown.onValueChanged.AddListener(OnVoiceChanged);
            // Saving ends the chance to undo an optimization, the same as a manual edit.
            _saveButton.onClick.AddListener(ResetBackstoryBeforeOptimization);
        }

        private void RemoveListeners()
        {
            _wizard.ScenarioSaved -= OnScenarioSaved;

            _presetDropdown.onValueChanged.RemoveListener(OnPresetChanged);
            _opennessSlider.onValueChanged.RemoveListener(OnOpennessChanged);
            _orderlinessSlider.onValueChanged.RemoveListener(OnOrderlinessChanged);
            _sociabilitySlider.onValueChanged.RemoveListener(OnSociabilityChanged);
            _kindnessSlider.onValueChanged.RemoveListener(OnKindnessChanged);
            _stabilitySlider.onValueChanged.RemoveListener(OnStabilityChanged);
            _backstoryInputField.onValueChanged.RemoveListener(OnBackstoryChanged);
            _backstoryVersionDropdown.onValueChanged.RemoveListener(OnBackstoryVersionChanged);
            _nameInputField.onValueChanged.RemoveListener(OnNameChanged);
            _descriptionInputField.onValueChanged.RemoveListener(OnDescriptionChanged);
            _voiceDropdown.onValueChanged.RemoveListener(OnVoiceChanged);
            _saveButton.onClick.RemoveListener(ResetBackstoryBeforeOptimization);
        }

        private void OnPresetChanged(Int32 index)
        {
            // The dropdown option order must match the enum values, because the index is cast
            // directly; InitializeForEditMode relies on the reverse cast.
            AICharacterPreset selectedPreset = (AICharacterPreset)index;
            AICharacterPreset previousPreset = _wizard.CharacterContent.preset;

            // The wizard hears of the new preset before the interface changes, so
            // OnBackstoryChanged, raised by the text assignments in the interface-state methods,
            // tests the stored preset.
            _wizard.UpdateCharacterPreset(selectedPreset);
            UpdateSelectableInterfaceFromPreset(selectedPreset, previousPreset);
        }

        private void OnOpennessChanged(Single value)
        {
            // Each slider handler follows the same pattern: read the wizard's personality, set one
            // trait, remember it as the custom personality, and write it back. The (Int32) cast
            // truncates toward zero, so 3.7 becomes 3.
            AICharacterPersonality personality = _wizard.CharacterContent.personality;
            personality.openness = (Int32)value;
            _customPersonality = personality;

            _wizard.UpdateCharacterPersonality(personality);
        }

        private void OnOrderlinessChanged(Single value)
        {
            AICharacterPersonality personality = _wizard.CharacterContent.personality;
            personality.orderliness = (Int32)value;
            _customPersonality = personality;

            _wizard.UpdateCharacterPersonality(personality);
        }

        private void OnSociabilityChanged(Single value)
        {
            AICharacterPersonality personality = _wizard.CharacterContent.personality;
            personality.sociability = (Int32)value;
            _customPersonality = personality;

            _wizard.UpdateCharacterPersonality(personality);
        }

        private void OnKindnessChanged(Single value)
        {
            AICharacterPersonality personality = _wizard.CharacterContent.personality;
            personality.kindness = (Int32)value;
            _customPersonality = personality;

            _wizard.UpdateCharacterPersonality(personality);
        }

        private void OnStabilityChanged(Single value)
        {
            AICharacterPersonality personality = _wizard.CharacterContent.personality;
            personality.stability = (Int32)value;
            _customPersonality = personality;

            _wizard.UpdateCharacterPersonality(personality);
        }

        private void OnBackstoryChanged(String newBackstory)
        {
            _wizard.UpdateCharacterBackstory(newBackstory);
            // Name, description and backstory edits each ask the wizard to re-evaluate whether
            // saving is allowed.
            _wizard.ValidateSavingAvailability();

            // Only CUSTOM text is kept as the custom backstory; empty text written while a preset
            // is active does not overwrite it.
            if (_wizard.CharacterContent.preset == AICharacterPreset.CUSTOM)
            {
                _customBackstory = newBackstory;
            }

            // The first edit with no concept and no cached concept text starts a new concept. An
            // edit made while an older version is shown with no concept active also starts one.
            if (_hasNewBackstoryConcept == false && _cachedBackstoryConcept == null)
            {
                OnNewConceptBackstoryStarted();
            }

            // Any edit discards a pending undo and brings back the optimize button.
            ResetBackstoryBeforeOptimization();
            ValidateBackstoryOptimizationAvailability();
        }

        private void OnNewConceptBackstoryStarted()
        {
            // Informs the wizard that a new concept is under way, then lists saved versions plus a
            // trailing concept entry.
            _wizard.SetCharacterBackstoryConcept();

            // Example: saved versions numbered 1 and 2 give three options, "1 - …", "2 - …" and "3
            // - Concept". The concept entry (index 2) is selected and the dropdown becomes
            // interactable because 3 > 1.
            List<String> options = GetBackstoryVersionDropdownOptionsForNewConcept();
            _backstoryVersionDropdown.ClearOptions();
            _backstoryVersionDropdown.AddOptions(options);
            _backstoryVersionDropdown.SetValueWithoutNotify(options.Count - 1);
            _backstoryVersionDropdown.interactable = options.Count > 1;

            _hasNewBackstoryConcept = true;
        }

        private void OnBackstoryVersionChanged(Int32 newIndex)
        {
            // With a concept, the last index is the concept entry and every lower index is a saved
            // version; without one, every index is a saved version.
            if (_hasNewBackstoryConcept)
            {
                // Returning to the concept entry restores the cached text and pushes it through
                // OnBackstoryChanged. That does not start another concept because the flag is
                // already set. The cache is then cleared.
                if (newIndex == _backstoryVersionDropdown.options.Count - 1)
                {
                    SetCustomBackstoryText(_cachedBackstoryConcept);
                    OnBackstoryChanged(_cachedBackstoryConcept);
                    _cachedBackstoryConcept = null;
                }
                else
                {
                    // Stored only on the first move away from the concept, so browsing several
                    // older versions keeps the concept text rather than an older version's text.
                    if (_cachedBackstoryConcept == null)
                    {
                        _cachedBackstoryConcept = _backstoryInputField.text;
                    }
                    SetCustomBackstoryFromIndex();
                }
            }
            else
            {
                SetCustomBackstoryFromIndex();
            }

            void SetCustomBackstoryFromIndex()
            {
                // newIndex addresses backstoryVersions directly; the concept entry sits past the
                // end of that list and is handled above, so it never reaches here.
                String backstory = _wizard.CreationData.scenarioContent.aiCharacters[0].characterContent.backstoryVersions[newIndex].content;
                // Written without notify, so showing an older version does not count as an edit,
                // but the wizard's backstory is updated explicitly below.
                SetCustomBackstoryText(backstory);
                _wizard.UpdateCharacterBackstory(backstory);
                ResetBackstoryBeforeOptimization();
            }
        }

        private void OnNameChanged(String newName)
        {
            _wizard.UpdateCharacterName(newName);
            _wizard.ValidateSavingAvailability();

            ValidateBackstoryOptimizationAvailability();
        }

        private void OnDescriptionChanged(String newDescription)
        {
            _wizard.UpdateCharacterDescription(newDescription);
            _wizard.ValidateSavingAvailability();

            ValidateBackstoryOptimizationAvailability();
        }

        /// <summary>
        /// Like PreviewVoice, relies on the dropdown options matching LoadedVoiceData order.
        /// </summary>
        private void OnVoiceChanged(Int32 index)
        {
            AICharacterVoice[] voices = EchoCreate.ai.LoadedVoiceData;
            _wizard.UpdateCharacterVoice(voices[index]);
        }

        private void OnScenarioSaved()
        {
            // Without a concept the dropdown already reflects the saved versions, so there is
            // nothing to rebuild.
            if (_hasNewBackstoryConcept == false)
            {
                return;
            }

            _hasNewBackstoryConcept = false;
            _cachedBackstoryConcept = null;
            // Rebuilds the list from the wizard's current version data, with no concept entry.
            SetupBackstoryVersionDropdownForEditMode();
        }

        private void SetCustomBackstoryText(String backstory)
        {
            _customBackstory = backstory;
            // Uses SetTextWithoutNotify so OnBackstoryChanged does not fire; callers that need the
            // wizard updated do it themselves.
            _backstoryInputField.SetTextWithoutNotify(backstory);
        }

        /// <summary>
        /// Only a change between CUSTOM and a non-custom preset changes the interface; a change
        /// between two non-custom presets leaves the interface as it is.
        /// </summary>
        private void UpdateSelectableInterfaceFromPreset(AICharacterPreset selectedPreset, AICharacterPreset previousPreset)
        {
            // Changed from custom to a preset
            if (previousPreset == AICharacterPreset.CUSTOM && selectedPreset != AICharacterPreset.CUSTOM)
            {
                SetPresetInterfaceState(selectedPreset);
            }
            // Changed from a preset to being custom
            else if (previousPreset != AICharacterPreset.CUSTOM && selectedPreset == AICharacterPreset.CUSTOM)
            {
                SetCustomPresetInterfaceState();
            }
        }

        private void SetCustomPresetInterfaceState()
        {
            // Plain assignment raises onValueChanged when listeners are attached, so switching
            // back to CUSTOM also sends the kept custom text to the wizard through
            // OnBackstoryChanged.
            _backstoryInputField.text = _customBackstory;
            _backstoryInputField.interactable = true;
            _backstoryTitleStringEvent.StringReference = _requiredBackstoryTitle;

            SetPersonalitySliderActiveState(true);
            // Restores the user's own slider values that the preset's values had replaced.
            SetPersonalitySliders(_customPersonality);

            ((TMP_Text)_backstoryInputField.placeholder).text = _initialBackstoryPlaceholder;
        }

        private void SetPresetInterfaceState(AICharacterPreset selectedPreset)
        {
            // Also notifies, so while listeners are attached the wizard's backstory is set to
            // empty; the kept custom backstory survives because the preset is no longer CUSTOM.
            _backstoryInputField.text = String.Empty;
            _backstoryInputField.interactable = false;
            _backstoryTitleStringEvent.StringReference = _overridenBackstoryTitle;

            // Sliders show the preset's fixed personality and are then greyed and locked.
            SetPersonalitySliders(AICharacterPersonality.FromPreset(selectedPreset));
            SetPersonalitySliderActiveState(false);

            // The placeholder text is assembled over several frames because the localized strings
            // are appended by routines.
            StartCoroutine(SetNonCustomPresetBackstoryPlaceholderRoutine(selectedPreset));
        }

        private IEnumerator SetNonCustomPresetBackstoryPlaceholderRoutine(AICharacterPreset preset)
        {
            // Waits one frame before clearing and rebuilding the placeholder.
            yield return null;

            TMP_Text placeholder = (TMP_Text)_backstoryInputField.placeholder;
            placeholder.text = String.Empty;

            yield return placeholder.AppendLocalizedStringRoutine(_presetBackstroryPlaceholder);
            placeholder.text += " ";

            if (preset == AICharacterPreset.INSTRUCTOR)
            {
                yield return placeholder.AppendLocalizedStringRoutine(_instructorPresetTitle);
            }

            // Example: for INSTRUCTOR the result is the localized placeholder, a space, the
            // instructor title, then " preset."; for other presets the title step is skipped.
            placeholder.text += " preset.";
        }

        private void InitializeFromWizardMode()
        {
            // Modes other than CREATE and EDIT leave the controls as they were.
            switch (_wizard.GetWizardModeForPage(gameObject))
            {
                case ScenarioWizardMode.CREATE:
                    InitializeForCreateMode();
                    break;
                case ScenarioWizardMode.EDIT:
                    InitializeForEditMode();
                    break;
            }
        }

        private void InitializeForCreateMode()
        {
            InitializePresetDropdown(0);

            AICharacterPersonality defaultPersonality = AICharacterPersonality.Default;
            // Stores the default personality as the custom one too, so switching to a preset and
            // back restores the defaults.
            SetCustomPersonalityInterface(defaultPersonality);
            _wizard.UpdateCharacterPersonality(defaultPersonality);

            // The empty custom backstory set here is what SetCustomPresetInterfaceState writes
            // into the field below.
            SetCustomBackstoryText(String.Empty);

            _nameInputField.SetTextWithoutNotify(String.Empty);
            _descriptionInputField.SetTextWithoutNotify(String.Empty);

            SetCharacterVoiceForCreateMode();

            SetCustomPresetInterfaceState();
            _wizard.UpdateCharacterPreset(AICharacterPreset.CUSTOM);

            // Index 0 means disabled, matching the enabled ? 1 : 0 mapping used in edit mode.
            _memoryDropdown.SetValueWithoutNotify(0);
            _emailDropdown.SetValueWithoutNotify(0);
            _internetDropdown.SetValueWithoutNotify(0);

            _environmentPreview.RestoreSelectedEnvironment();

            // Starts with the "-" placeholder and no concept, so the first backstory edit begins
            // concept 1.
            SetupBackstoryVersioningForCreateMode();
            _optimizeButton.interactable = false;

            // Saving stays off until a later edit makes the wizard re-evaluate it through
            // ValidateSavingAvailability.
            _saveButton.interactable = false;
        }

        private void InitializeForEditMode()
        {
            ScenarioContent scenarioContent = _wizard.ScenarioData.scenarioContent;
            AICharacterContent characterContent = _wizard.CharacterContent;
            AICharacterPreset preset = characterContent.preset;
            // Uses the reverse of the enum cast in OnPresetChanged.
            InitializePresetDropdown((Int32)preset);

            if (preset == AICharacterPreset.CUSTOM)
            {
                SetCustomBackstoryText(characterContent.backstory);
                SetCustomPersonalityInterface(characterContent.personality);
            }
            else
            {
                // Passing CUSTOM as the previous preset forces the non-custom interface state for
                // any stored preset.
                UpdateSelectableInterfaceFromPreset(preset, AICharacterPreset.CUSTOM);
            }

            _nameInputField.SetTextWithoutNotify(characterContent.name);
            _descriptionInputField.SetTextWithoutNotify(scenarioContent.meta.description);

            AICharacterVoice[] voices = EchoCreate.ai.LoadedVoiceData;
            // FindIndex returns -1 when no voice matches; only the dropdown falls back to index 0
            // here, and the character's stored voice identifier is not changed.
            int voiceIndex = Array.FindIndex(voices, v => v.voiceIdentifier == characterContent.voiceIdentifier);
            if (voiceIndex == -1)
            {
                Debug.LogWarning($"Voice with identifier '{characterContent.voiceIdentifier}' not found. Defaulting to first voice.");
            }
            InitializeVoiceDropdown(voices, voiceIndex == -1 ? 0 : voiceIndex);

            ValidateBackstoryOptimizationAvailability();
            SetupBackstoryVersionDropdownForEditMode();

            // Option 1 means the feature is enabled, 0 disabled.
            _memoryDropdown.SetValueWithoutNotify(characterContent.memory.enabled ? 1 : 0);
            _emailDropdown.SetValueWithoutNotify(characterContent.mail.enabled ? 1 : 0);
            _internetDropdown.SetValueWithoutNotify(characterContent.internet.enabled ? 1 : 0);

            _environmentPreview.SelectEnvironment(_wizard.ScenarioData.modelIdentifier);

            _wizard.ValidateSavingAvailability();
        }

        private void InitializePresetDropdown(Int32 indexToSelect)
        {
            _presetDropdown.SetValueWithoutNotify(indexToSelect);
        }

        private void SetCustomPersonalityInterface(AICharacterPersonality personality)
        {
            _customPersonality = personality;
            SetPersonalitySliders(personality);
        }

        private void SetPersonalitySliders(AICharacterPersonality personality)
        {
            _opennessSlider.SetValueWithoutNotify(personality.openness);
            _orderlinessSlider.SetValueWithoutNotify(personality.orderliness);
            _sociabilitySlider.SetValueWithoutNotify(personality.sociability);
            _kindnessSlider.SetValueWithoutNotify(personality.kindness);
            _stabilitySlider.SetValueWithoutNotify(personality.stability);
        }

        private void InitializeVoiceDropdown(AICharacterVoice[] voices, Int32 indexToSelect)
        {
            List<String> voiceNames = voices.Select(v => v.name).ToList();

            _voiceDropdown.ClearOptions();
            _voiceDropdown.AddOptions(voiceNames);
            _voiceDropdown.SetValueWithoutNotify(indexToSelect);
        }

        private void ValidateBackstoryOptimizationAvailability()
        {
            // Optimization needs the CUSTOM preset and a non-empty name; both conditions are
            // re-checked on name, description and backstory edits.
            Boolean canOptimize = _wizard.CharacterContent.preset == AICharacterPreset.CUSTOM;
            Boolean hasNewCharacterName = StringUtility.IsEmpty(_nameInputField) == false;
            _optimizeButton.interactable = canOptimize && hasNewCharacterName;
        }

        private void AddColorPresets(Slider slider)
        {
            // Includes presets on the slider's own object as well as its children.
            SetColorPreset[] colorPresets = slider.GetComponentsInChildren<SetColorPreset>();
            foreach (SetColorPreset colorPreset in colorPresets)
            {
                if (colorPreset.Color == ColorPresetSystem.ColorTypes.OrgIdentity)
                {
                    _sliderColorPresets.Add(colorPreset);
                }
            }
        }

        private void SetPersonalitySliderActiveState(Boolean active)
        {
            if (active == true)
            {
                foreach (SetColorPreset colorPreset in _sliderColorPresets)
                {
                    colorPreset.Color = ColorPresetSystem.ColorTypes.OrgIdentity;
                }

                _opennessSlider.interactable = true;
                _orderlinessSlider.interactable = true;
                _sociabilitySlider.interactable = true;
                _kindnessSlider.interactable = true;
                _stabilitySlider.interactable = true;
            }
            else
            {
                foreach (SetColorPreset colorPreset in _sliderColorPresets)
                {
                    colorPreset.Color = ColorPresetSystem.ColorTypes.GenericGrey;
                }

                _opennessSlider.interactable = false;
                _orderlinessSlider.interactable = false;
                _sociabilitySlider.interactable = false;
                _kindnessSlider.interactable = false;
                _stabilitySlider.interactable = false;
            }
        }

        private void SetCharacterVoiceForCreateMode()
        {
            // The default voice comes from the configuration for the character's type; if that
            // voice is not loaded, the first voice is used.
            AICharacterConfiguration characterSettings = EchoCreate.ai.CharacterSettings.GetConfiguration(_wizard.CharacterContent.type);
            AICharacterVoice[] voices = EchoCreate.ai.LoadedVoiceData;
            int voiceIndex = Array.FindIndex(voices, v => v.voiceIdentifier == characterSettings.defaultVoiceId);
            int voiceIndexToSelect = voiceIndex == -1 ? 0 : voiceIndex;
            InitializeVoiceDropdown(voices, voiceIndexToSelect);
            // Unlike edit mode, create mode also writes the chosen voice to the wizard.
            _wizard.UpdateCharacterVoice(voices[voiceIndexToSelect]);
        }

        private void SetupBackstoryVersioningForCreateMode()
        {
            _hasNewBackstoryConcept = false;
            _cachedBackstoryConcept = null;
            _backstoryVersionDropdown.ClearOptions();
            _backstoryVersionDropdown.AddOptions(EmptyVersionDropdownOptions);
            _backstoryVersionDropdown.SetValueWithoutNotify(0);
            _backstoryVersionDropdown.interactable = false;
        }

        private void SetupBackstoryVersionDropdownForEditMode()
        {
            // Selects the newest entry (the last one) and allows selection only when there is more
            // than one entry.
            List<String> options = GetBackstoryVersionDropdownOptions();
            _backstoryVersionDropdown.ClearOptions();
            _backstoryVersionDropdown.AddOptions(options);
            _backstoryVersionDropdown.SetValueWithoutNotify(options.Count - 1);
            _backstoryVersionDropdown.interactable = options.Count > 1;
        }

        /// <summary>
        /// These public handlers pass the raw dropdown index to the wizard; 0 is off and 1 is on,
        /// as InitializeForEditMode maps it.
        /// </summary>
        public void OnMemoryDropdownValueChanged(int index)
        {
            _wizard.UpdateMemoryUsage(index);
        }

        public void OnEmailDropdownValueChanged(int index)
        {
            _wizard.UpdateEmailUsage(index);
        }

        public void OnInternetDropdownValueChanged(int index)
        {
            _wizard.UpdateInternetUsage(index);
        }

        #region Optimization Methods
        public void OptimizeBackstory()
        {
            // Captured before the request so UndoBackstoryOptimization can restore it.
            _backstoryBeforeOptimization = _backstoryInputField.text;
            _optimizeButton.SetActive(false);
            _backstoryInputField.interactable = false;
            _loadingIndictator.SetActive(true);
            // destroyCancellationToken ends the task if the component is destroyed; OnDisable
            // cancels it separately.
            _optimizationTask.Start(destroyCancellationToken);
        }

        private AICharacterVoice GetSelectedCharacterVoice()
        {
            AICharacterVoice[] voices = EchoCreate.ai.LoadedVoiceData;
            Int32 voiceIndex = _voiceDropdown.value;
            AICharacterVoice characterVoice = voices[voiceIndex];
            return characterVoice;
        }

        private List<String> GetBackstoryVersionDropdownOptions()
        {
            List<AICharacterCreationData> characters = _wizard.CreationData.scenarioContent.aiCharacters;
            // Only the first AI character's versions are listed.
            if (characters.Count == 0)
            {
                return EmptyVersionDropdownOptions;
            }

            AICharacterCreationContent characterContent = characters[0].characterContent;
            if (characterContent.backstoryVersions.Count == 0)
            {
                return EmptyVersionDropdownOptions;
            }

            List<String> versionNames = new List<String>(characterContent.backstoryVersions.Count);

            for (int i = 0; i < characterContent.backstoryVersions.Count; i++)
            {
                AICharacterBackstoryVersion version = characterContent.backstoryVersions[i];
                // ParseExact throws a FormatException if a timestamp does not match the exact
                // pattern, so one malformed version stops the whole list from being built.
                DateTime dateTime = DateTime.ParseExact(version.timestamp, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                // Each entry is the version number, " - ", and a relative time string.
                string displayTime = $"{version.number} - {dateTime.CreateTimeAgoString()}";
                versionNames.Add(displayTime);
            }

            return versionNames;
        }

        private List<String> GetBackstoryVersionDropdownOptionsForNewConcept()
        {
            List<AICharacterCreationData> characters = _wizard.CreationData.scenarioContent.aiCharacters;
            if (characters.Count == 0)
            {
                return EmptyVersionDropdownOptions;
            }

            AICharacterCreationContent characterContent = characters[0].characterContent;
            // One extra slot for the concept entry appended after the loop.
            List<String> versionNames = new List<String>(characterContent.backstoryVersions.Count + 1);
            int count = 0;

            for (int i = 0; i < characterContent.backstoryVersions.Count; i++)
            {
                AICharacterBackstoryVersion version = characterContent.backstoryVersions[i];
                DateTime dateTime = DateTime.ParseExact(version.timestamp, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                string displayTime = $"{version.number} - {dateTime.CreateTimeAgoString()}";
                versionNames.Add(displayTime);
                // Takes the last version's number, not the count, so the concept follows the final
                // number even if numbers skip; with no versions it stays 0 and the entry is "1 -
                // Concept".
                count = version.number;
            }

            // Example: versions numbered 1, 2 and 4 produce "5 - Concept".
            versionNames.Add($"{count + 1} - Concept");
            return versionNames;
        }

        private async UniTask OptimizeBackStoryAsync(CancellationToken cancellationToken)
        {
            UserInOrganization user = EchoCreate.authentication.currentUser;

            AICharacterVoice character = GetSelectedCharacterVoice();

            // Request parameters always carry the user id, the character name and the selected
            // voice's language.
            Dictionary<String, Object> parameters = new Dictionary<String, Object>
            {
                { "user_id", user.id },
                { "assistant_name", _wizard.CharacterContent.name },
                { "language", character.language }
            };

            // More than two spaces are required, roughly four or more words. Example: "A brave old
            // knight" has three spaces and sends the backstory; "Brave knight" has one and sends
            // the description instead.
            Boolean useBackstory = _backstoryInputField.text.Length > 0 && _backstoryInputField.text.Count(c => c == ' ') > 2;
            if (useBackstory)
            {
                parameters.Add("backstory", _backstoryInputField.text);
            }
            else
            {
                parameters.Add("description", _descriptionInputField.text);
            }

            string rawJson = string.Empty;

            try
            {
                rawJson = await AICharacterAPI.RequestBackstoryOptimizationAsync(user, parameters, cancellationToken);

                if (string.IsNullOrEmpty(rawJson))
                {
                    Debug.LogError("Received empty backstory from optimization request.");
                }
                else
                {
                    JObject response = JObject.Parse(rawJson);
                    // The response key matches the branch taken: an updated backstory when one was
                    // sent, a generated one when only the description was sent.
                    string backstoryKey = useBackstory ? "updated_backstory" : "generated_backstory";
                    // A missing key makes the indexer return null, and the ToString call then
                    // throws; the catch below logs that.
                    string backstory = response[backstoryKey].ToString();
                    // The text is set without notify, so OnBackstoryChanged does not run and the
                    // pending undo survives. That is why the wizard update and concept start are
                    // done explicitly here.
                    SetCustomBackstoryText(backstory);
                    _wizard.UpdateCharacterBackstory(backstory);
                    OnNewConceptBackstoryStarted();

                    // Resets the backstory scroll position to 0 after the text is replaced.
                    _backstoryScrollBar.value = 0f;
                }
            }
            catch (Exception exception)
            {
                // Failures, including JSON parse errors, are logged together with the raw
                // response; the controls are still restored below.
                Debug.LogError($"An error occurred while optimizing backstory {rawJson}: {exception}");
            }


            // Reached after success, empty response or caught exception, so the input is always
            // unlocked and undo is offered.
            _loadingIndictator.SetActive(false);
            _undoButton.SetActive(true);
            _backstoryInputField.interactable = true;
        }

        public void UndoBackstoryOptimization()
        {
            // Restores the pre-optimization text without notify, so no new concept starts from
            // this write.
            SetCustomBackstoryText(_backstoryBeforeOptimization);
            _wizard.UpdateCharacterBackstory(_backstoryBeforeOptimization);
            // The wizard drops the concept, and the dropdown is rebuilt from the saved versions
            // only.
            _wizard.ResetCharacterBackstoryConcept();
            _hasNewBackstoryConcept = false;
            SetupBackstoryVersionDropdownForEditMode();
            _optimizeButton.SetActive(true);
            _undoButton.SetActive(false);
        }

        private void ResetBackstoryBeforeOptimization()
        {
            // A null value means no optimization is awaiting undo, so the buttons are left alone;
            // this also makes calls from every edit and from the save button harmless.
            if (_backstoryBeforeOptimization == null)
            {
                return;
            }

            _backstoryBeforeOptimization = null;
            _undoButton.SetActive(false);
            _optimizeButton.SetActive(true);
        }
        #endregion
    }
}
