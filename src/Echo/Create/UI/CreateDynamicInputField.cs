/*
 * A Unity UI component that edits one parameter value through either a TMP input field or a TMP
 * dropdown, chosen from the parameter's data type and its default ParameterData. Initialize must
 * run first. It caches the default data and its wildcard, key-value and media-browser flags, then
 * picks the base control and fills the dropdown options. SetText and SetTextWithoutNotify push
 * values in, turning actual values into wildcard or key-value labels. User edits leave through
 * OnInputFieldValueChanged into the _valueChanged UnityEvent, and dropdown labels are turned back
 * into actual values on the way. The wildcard toggle and the media browser button report to the
 * owner through C# events.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using static Echo.Scenario.ParameterUtility;

namespace Echo.Create.UI
{
    /// <summary>
    /// The owner calls Initialize, then SetupInitialValue or SetText, and listens to _valueChanged
    /// plus the two public events. Control listeners only exist while the component is enabled.
    /// </summary>
    public class CreateDynamicInputField : MonoBehaviour
    {
        [Header("Entry Type Objects")]
        [SerializeField] TMP_InputField _entryTypeInputField = default;
        [SerializeField] TMP_Dropdown _entryTypeDropdown = default;
        [SerializeField] GameObject _wildcardToggleIcon = default;
        [Header("Wildcard Options")]
        [SerializeField] Toggle _wildcardToggle = default;
        [Header("Media Browser")]
        [SerializeField] Button _mediaBrowserButton = default;
        [Header("Events")]
        [SerializeField] UnityEvent<string> _valueChanged = default;
        /// <summary>
        /// Raised only from OnWildcardInputToggled, carrying the wildcard mode that has just been
        /// applied.
        /// </summary>
        public event Action<ParameterInputFieldType> WildcardConfigurationChanged = default;
        public event Action MediaBrowserButtonPressed = default;

        /// <summary>
        /// Cached in Awake, because SetupInitialValue writes the starting value of a MANUAL field
        /// here as a hint rather than as text.
        /// </summary>
        TMP_Text _inputFieldPlaceholder = default;
        /// <summary>
        /// Set only through SetInputFieldType. Every public setter and the change handler route on
        /// it, so it must be decided before any of them run.
        /// </summary>
        ParameterInputFieldType _baseInputFieldType = default;
        ParameterData _defaultParameterData = default;
        ParameterDataType _parameterDataType = default;
        bool _usesWildcardConfiguration = default;
        /// <summary>
        /// Only meaningful when the base type is MANUAL and wildcards are used. DROPDOWN means
        /// wildcard labels are shown; MANUAL means the raw number is typed.
        /// </summary>
        ParameterInputFieldType _wildCardConfiguration = default;
        bool _usesKeyValuePairConfiguration = default;
        bool _usesMediaBrowserConfiguration = default;

        void Awake()
        {
            // Assumes the input field has a placeholder that carries a TMP_Text component.
            _inputFieldPlaceholder = _entryTypeInputField.placeholder.GetComponent<TMP_Text>();
        }
        void OnEnable()
        {
            // Listeners added here are removed in OnDisable, so a re-enabled field never holds two
            // copies of a handler and a disabled field forwards nothing.
            _entryTypeInputField.onValueChanged.AddListener(OnInputFieldValueChanged);
            _entryTypeDropdown.onValueChanged.AddListener(OnDropdownValueChanged);
            _mediaBrowserButton.onClick.AddListener(OnMediaBrowserButtonPressed);
        }
        void OnDisable()
        {
            _entryTypeInputField.onValueChanged.RemoveListener(OnInputFieldValueChanged);
            _entryTypeDropdown.onValueChanged.RemoveListener(OnDropdownValueChanged);
            _mediaBrowserButton.onClick.RemoveListener(OnMediaBrowserButtonPressed);
        }
        public void Initialize(ParameterData defaultData, ParameterDataType dataType)
        {
            // Derives the options, including whether the controls are interactable, from the same
            // default data.
            Initialize(defaultData, dataType, DynamicInputFieldOptions.ForParameter(defaultData));
        }
        public void Initialize(ParameterData defaultData, ParameterDataType dataType, DynamicInputFieldOptions options)
        {
            // The flags are cached before SetInputConfiguration because toggle and button
            // visibility and the dropdown-or-manual decision read them. Running it in the other
            // order would use the flags from an earlier Initialize.
            _defaultParameterData = defaultData;
            _parameterDataType = dataType;
            _usesWildcardConfiguration = defaultData.UsesWildcardConfiguration();
            _usesKeyValuePairConfiguration = defaultData.UsesKeyValuePairConfiguration();
            _usesMediaBrowserConfiguration = defaultData.GetUsesMediaBrowser();
            SetInputConfiguration(defaultData, dataType, options);
            // Runs after the type is decided, because it switches on _baseInputFieldType.
            SetInitialState(defaultData, dataType);
        }
        public void SetText(string text)
        {
            // Assigning .text or .value raises the control's change event, so this path also ends
            // in _valueChanged. SetTextWithoutNotify is the silent counterpart.
            switch (_baseInputFieldType)
            {
                case ParameterInputFieldType.MANUAL:
                    if (_usesWildcardConfiguration)
                    {
                        SetTextForWildcardConfiguration(text);
                    }
                    else if (_usesKeyValuePairConfiguration)
                    {
                        SetTextForKeyValuePairConfiguration(text);
                    }
                    else
                    {
                        _entryTypeInputField.text = text;
                    }
                    break;
                case ParameterInputFieldType.DROPDOWN:
                    SetDropdownValue(text);
                    break;
            }
        }
        public void SetTextWithoutNotify(string text)
        {
            switch (_baseInputFieldType)
            {
                case ParameterInputFieldType.MANUAL:
                    if (_usesWildcardConfiguration)
                    {
                        SetTextWithoutNotifyForWildcardConfiguration(text);
                    }
                    else if (_usesKeyValuePairConfiguration)
                    {
                        SetTextWithoutNotifyForKeyValuePairConfiguration(text);
                    }
                    else
                    {
                        _entryTypeInputField.SetTextWithoutNotify(text);
                    }
                    break;
                case ParameterInputFieldType.DROPDOWN:
                    SetDropdownValueWithoutNotify(text);
                    break;
            }
        }
        void SetDropdownValueWithoutNotify(string text)
        {
            // FindIndex gives -1 when no option label equals the text, and that -1 is handed to
            // the dropdown unchanged.
            var index = _entryTypeDropdown.options.FindIndex(option => option.text == text);
            _entryTypeDropdown.SetValueWithoutNotify(index);
        }
        void SetInputConfiguration(ParameterData data, ParameterDataType dataType, DynamicInputFieldOptions options)
        {
            // Visibility of the toggle and the button comes from the cached flags.
            // DetermineConfigurability must follow DetermineInputFieldType because it switches on
            // the base type that call sets.
            SetActivateStateOfWildcardToggle();
            SetActiveStateOfMediaBrowserButton();
            DetermineInputFieldType(data, dataType);
            DetermineConfigurability(options);
        }
        public void OnMediaBrowserExited()
        {
            // Rebuilds the options after the media browser closes, so newly cached uploads appear.
            // The selection is remembered by label, not by index, so it survives a shift in
            // position. For example, "b.png" at index 3 is reselected wherever it lands in the
            // rebuilt list.
            if (_baseInputFieldType == ParameterInputFieldType.DROPDOWN && _usesMediaBrowserConfiguration)
            {
                var index = _entryTypeDropdown.value;
                // An index outside the list, such as -1 or any index on an empty list, yields null
                // instead of throwing.
                var value = index >= 0 && index < _entryTypeDropdown.options.Count ? _entryTypeDropdown.options[index].text : null;
                _entryTypeDropdown.ClearOptions();
                AddDropdownOptionsUsingEnumValues(_defaultParameterData);
                // Enum values first and media names second, the same order SetDropdownOptions uses
                // for media parameters.
                AddDropdownOptionsUsingMediaUsageType(_defaultParameterData);
                SetDropdownValueWithoutNotify(value);
            }
        }
        /// <summary>
        /// A plain MANUAL field needs no setup here. A wildcard or key-value MANUAL field instead
        /// shows the dropdown, overriding the visibility SetInputFieldType chose.
        /// </summary>
        void SetInitialState(ParameterData data, ParameterDataType dataType)
        {
            switch (_baseInputFieldType)
            {
                case ParameterInputFieldType.MANUAL:
                    if (_usesWildcardConfiguration)
                    {
                        SetupInitialWildcardState(data, dataType);
                    }
                    else if (_usesKeyValuePairConfiguration)
                    {
                        SetupInitialKeyValuePairState(data);
                    }
                    break;
                case ParameterInputFieldType.DROPDOWN:
                    SetDropdownOptions(data);
                    break;
            }
        }       
        void SetupInitialWildcardState(ParameterData defaultData, ParameterDataType dataType)
        {
            // A wildcard field starts in label mode; SetWildcardInput later switches between
            // labels and the raw input.
            _entryTypeDropdown.gameObject.SetActive(true);
            _entryTypeInputField.gameObject.SetActive(false);
            _wildCardConfiguration = ParameterInputFieldType.DROPDOWN;
            _entryTypeDropdown.ClearOptions();
            var wildCardTextValues = new List<string>(defaultData.GetWildcardDropdownOptions(dataType));
            _entryTypeDropdown.AddOptions(wildCardTextValues);
        }
        void SetupInitialKeyValuePairState(ParameterData defaultData)
        {
            // The base type stays MANUAL even though only the dropdown is visible. Routing for
            // key-value fields relies on _usesKeyValuePairConfiguration rather than on the base
            // type.
            _entryTypeDropdown.gameObject.SetActive(true);
            _entryTypeInputField.gameObject.SetActive(false);
            _entryTypeDropdown.ClearOptions();
            var keyValueTextValues = new List<string>(defaultData.GetKeyValuePairDropdownOptions());
            _entryTypeDropdown.AddOptions(keyValueTextValues);
        }
        void SetDropdownValue(string text)
        {
            var index = _entryTypeDropdown.options.FindIndex(option => option.text == text);
            _entryTypeDropdown.value = index;
        }
        /// <summary>
        /// Media parameters list enum values, then uploaded file names. Other dropdowns list
        /// wildcard labels, then enum values.
        /// </summary>
        void SetDropdownOptions(ParameterData defaultData)
        {
            _entryTypeDropdown.ClearOptions();
            if (_usesMediaBrowserConfiguration)
            {
                AddDropdownOptionsUsingEnumValues(defaultData);
                AddDropdownOptionsUsingMediaUsageType(defaultData);
            }
            else
            {
                AddDropdownOptionsUsingWildcards(defaultData);
                AddDropdownOptionsUsingEnumValues(defaultData);
            }
        }

        /// <summary>
        /// Only IMAGE and VIDEO add entries, taken from the EchoCreate caches of user-uploaded
        /// media. Any other usage leaves the list as it was.
        /// </summary>
        void AddDropdownOptionsUsingMediaUsageType(ParameterData defaultData)
        {
            var mediaUsage = defaultData.GetMediaUsage();
            switch (mediaUsage)
            {
                case ParameterMediaUsage.IMAGE:
                    var fileNames = EchoCreate.images.GetCachedFileNames(ImageType.UserUploadedImage);
                    SetDropdownOptionsUsingFileNames(fileNames);
                    break;
                case ParameterMediaUsage.VIDEO:
                    fileNames = EchoCreate.videos.GetCachedFileNames(VideoType.UserUploadedVideo);
                    SetDropdownOptionsUsingFileNames(fileNames);
                    break;
            }
            void SetDropdownOptionsUsingFileNames(string[] fileNames)
            {
                foreach (string name in fileNames)
                {
                    _entryTypeDropdown.options.Add(new TMP_Dropdown.OptionData(name));
                }
            }
        }
        void AddDropdownOptionsUsingWildcards(ParameterData defaultData)
        {
            // The "wildcards" field is cast to JObject. Each property's value, not its name,
            // becomes an option label.
            if (defaultData.fields.TryGetValue("wildcards", out var value))
            {
                var wildcards = (JObject)value;
                foreach (var p in wildcards.Properties())
                {
                    var text = p.Value.Value<string>();
                    _entryTypeDropdown.options.Add(new TMP_Dropdown.OptionData(text));
                }
            }
        }
        void AddDropdownOptionsUsingEnumValues(ParameterData defaultData)
        {
            // A missing "enumvalues" field adds nothing. When present, it is cast to JArray and
            // each element is read as a string label.
            if (!defaultData.fields.TryGetValue("enumvalues", out var value))
            {
                return;
            }
            var enumValues = (JArray)value;
            foreach (var enumValue in enumValues)
            {
                var text = enumValue.Value<string>();
                _entryTypeDropdown.options.Add(new TMP_Dropdown.OptionData(text));
            }
        }
        /// <summary>
        /// For a MANUAL field the value is shown only as the placeholder, and the text stays empty.
        /// Dropdown-backed fields select the matching label silently, so no _valueChanged is raised
        /// during setup.
        /// </summary>
        public void SetupInitialValue(string value)
        {
            switch (_baseInputFieldType)
            {
                case ParameterInputFieldType.MANUAL:
                    _inputFieldPlaceholder.text = value;
                    if (_usesWildcardConfiguration || _usesKeyValuePairConfiguration)
                    {
                        SetDropdownValue();
                    }
                    break;
                case ParameterInputFieldType.DROPDOWN:
                    SetDropdownValue();
                    break;
            }

            void SetDropdownValue()
            {
                var index = _entryTypeDropdown.options.FindIndex(option => option.text == value);
                _entryTypeDropdown.SetValueWithoutNotify(index);
                _entryTypeDropdown.RefreshShownValue();
            }
        }
        /// <summary>
        /// FLOAT and INT always get a typed input. BOOLEAN and STRING become a dropdown only with
        /// enum values or media browsing. Any other type returns early and leaves
        /// _baseInputFieldType as it was.
        /// </summary>
        void DetermineInputFieldType(ParameterData defaultData, ParameterDataType dataType)
        {
            switch (dataType)
            {
                case ParameterDataType.FLOAT:
                    SetManualInputFieldType();
                    break;
                case ParameterDataType.INT:
                    SetManualInputFieldType();
                    break;
                case ParameterDataType.BOOLEAN:
                    DetermineDropdownInputFieldTypeForBoolOrString();
                    break;
                case ParameterDataType.STRING:
                    DetermineDropdownInputFieldTypeForBoolOrString();
                    break;
                default:
                    return;
            }
            void DetermineDropdownInputFieldTypeForBoolOrString()
            {
                if (defaultData.UsesEnumValues() || _usesMediaBrowserConfiguration)
                {
                    SetInputFieldType(ParameterInputFieldType.DROPDOWN);
                }
                else
                {
                    SetManualInputFieldType();
                }
            }
            void SetManualInputFieldType()
            {
                SetInputFieldType(ParameterInputFieldType.MANUAL);
                // The content type is always applied. Character validation and the custom
                // validator are set only for custom configurations, which
                // GetInputFieldConfiguration returns for FLOAT.
                var configuration = dataType.GetInputFieldConfiguration();
                _entryTypeInputField.contentType = configuration.contentType;
                if (configuration.IsCustom)
                {
                    _entryTypeInputField.characterValidation = configuration.charactervalidation;
                    _entryTypeInputField.inputValidator = configuration.customValidator;
                }
            }
        }
        /// <summary>
        /// A MANUAL field sets both controls, because wildcard and key-value MANUAL fields actually
        /// display the dropdown.
        /// </summary>
        void DetermineConfigurability(DynamicInputFieldOptions options)
        {
            switch(_baseInputFieldType)
            {
                case ParameterInputFieldType.MANUAL:
                    _entryTypeInputField.interactable = options.configurable;
                    _entryTypeDropdown.interactable = options.configurable;
                    break;
                case ParameterInputFieldType.DROPDOWN:
                    _entryTypeDropdown.interactable = options.configurable;
                    break;
            }
        }
        /// <summary>
        /// Records the type and shows exactly one of the two controls for MANUAL or DROPDOWN.
        /// </summary>
        void SetInputFieldType(ParameterInputFieldType type)
        {
            _baseInputFieldType = type;
            switch (type)
            {
                case ParameterInputFieldType.MANUAL:
                    _entryTypeInputField.gameObject.SetActive(true);
                    _entryTypeDropdown.gameObject.SetActive(false);
                    break;
                case ParameterInputFieldType.DROPDOWN:
                    _entryTypeInputField.gameObject.SetActive(false);
                    _entryTypeDropdown.gameObject.SetActive(true);
                    break;
            }
        }
        /// <summary>
        /// Acts both as the input field's listener and as the last step of OnDropdownValueChanged.
        /// Key-value text reaching here is already an actual value, so it takes the plain invoke
        /// branch.
        /// </summary>
        void OnInputFieldValueChanged(string text)
        {
            switch (_baseInputFieldType)
            {
                case ParameterInputFieldType.MANUAL:
                    if (_usesWildcardConfiguration)
                    {
                        InvokeValueChangedForWildcardConfiguration(text);
                    }
                    else
                    {
                        _valueChanged?.Invoke(text);
                    }
                    break;                    
                case ParameterInputFieldType.DROPDOWN:
                    _valueChanged?.Invoke(text);
                    break;
            }
        }
        /// <summary>
        /// In label mode the actual value is mapped to its wildcard label before selecting it. For
        /// example, "0" maps to OFF_TEXT when no float wildcard values are stored.
        /// </summary>
        void SetTextForWildcardConfiguration(string actualValueText)
        {
            switch(_wildCardConfiguration)
            {
                case ParameterInputFieldType.MANUAL:
                    _entryTypeInputField.text = actualValueText;
                    break;
                case ParameterInputFieldType.DROPDOWN:
                    var wildcardText = _defaultParameterData.ConvertActualValueToWildcardText(_parameterDataType, actualValueText);
                    SetDropdownValue(wildcardText);
                    break;
            }
        }
        void SetTextWithoutNotifyForWildcardConfiguration(string text)
        {
            switch (_wildCardConfiguration)
            {
                case ParameterInputFieldType.MANUAL:
                    _entryTypeInputField.SetTextWithoutNotify(text);
                    break;
                case ParameterInputFieldType.DROPDOWN:
                    var wildcardText = _defaultParameterData.ConvertActualValueToWildcardText(_parameterDataType, text);
                    SetDropdownValueWithoutNotify(wildcardText);
                    break;
            }
        }
        void SetTextForKeyValuePairConfiguration(string text)
        {
            var keyValueText = _defaultParameterData.ConvertActualValueToKeyValuePairText(text);
            SetDropdownValue(keyValueText);
        }
        void SetTextWithoutNotifyForKeyValuePairConfiguration(string text)
        {
            var keyValueText = _defaultParameterData.ConvertActualValueToKeyValuePairText(text);
            SetDropdownValueWithoutNotify(keyValueText);
        }
        void InvokeValueChangedForWildcardConfiguration(string text)
        {
            switch(_wildCardConfiguration)
            {
                case ParameterInputFieldType.MANUAL:
                    _valueChanged?.Invoke(text);
                    break;
                case ParameterInputFieldType.DROPDOWN:
                    var actualValueText = _defaultParameterData.ConvertWildCardTextToActualValue(_parameterDataType, text);
                    _valueChanged?.Invoke(actualValueText);
                    break;
            }   
        }
        void OnDropdownValueChanged(int value)
        {
            // Reads the selected label directly by index. Key-value labels are turned into their
            // actual value before forwarding; wildcard labels are converted later in
            // InvokeValueChangedForWildcardConfiguration.
            var text = _entryTypeDropdown.options[value].text;
            if(_usesKeyValuePairConfiguration)
            {
                text = _defaultParameterData.ConvertKeyValuePairTextToActualValue(text);
            }
            OnInputFieldValueChanged(text);
        }
        void SetActivateStateOfWildcardToggle()
        {
            _wildcardToggle.gameObject.SetActive(_usesWildcardConfiguration);
        }
        /// <summary>
        /// Updates only the visuals: the toggle's own callback is not fired, and the icon mirrors
        /// the state.
        /// </summary>
        public void SetWildcardToggleState(bool isOn)
        {
            _wildcardToggle.SetIsOnWithoutNotify(isOn);
            _wildcardToggleIcon.SetActive(isOn);
        }
        /// <summary>
        /// true shows the wildcard dropdown, and false shows the raw input.
        /// </summary>
        public void SetWildcardInput(bool isOn)
        {
            _entryTypeDropdown.gameObject.SetActive(isOn);
            _entryTypeInputField.gameObject.SetActive(!isOn);
            _wildCardConfiguration = isOn ? ParameterInputFieldType.DROPDOWN : ParameterInputFieldType.MANUAL;
            switch (_wildCardConfiguration)
            {
                case ParameterInputFieldType.MANUAL:
                    // Going to MANUAL copies the actual value of the currently selected label into
                    // the input field silently, so the typed value starts where the wildcard was.
                    var wildcardText = _entryTypeDropdown.options[_entryTypeDropdown.value].text;
                    var actualValueText = _defaultParameterData.ConvertWildCardTextToActualValue(_parameterDataType, wildcardText);
                    _entryTypeInputField.SetTextWithoutNotify(actualValueText);
                    break;
                case ParameterInputFieldType.DROPDOWN:
                    var options = _defaultParameterData.GetWildcardDropdownOptions(_parameterDataType);
                    // Going to DROPDOWN selects the first wildcard option. This indexes
                    // options[0], so at least one option must exist, and it notifies, which raises
                    // _valueChanged with that option's actual value.
                    var firstWildcardText = options[0];
                    SetDropdownValue(firstWildcardText);
                    break;
            }           
        }
        /// <summary>
        /// A selected toggle means manual entry, hence the negation. The event is raised after the
        /// switch, so listeners receive the new mode, and any _valueChanged from SetWildcardInput
        /// has already fired.
        /// </summary>
        public void OnWildcardInputToggled(bool selected)
        {
            SetWildcardInput(!selected);
            WildcardConfigurationChanged?.Invoke(_wildCardConfiguration);
        }
        void SetActiveStateOfMediaBrowserButton()
        {
            _mediaBrowserButton.gameObject.SetActive(_usesMediaBrowserConfiguration);
        }
        void OnMediaBrowserButtonPressed()
        {
            MediaBrowserButtonPressed?.Invoke();
        }
    }
}
