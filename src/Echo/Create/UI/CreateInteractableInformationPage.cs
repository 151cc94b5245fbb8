/*
 * Shows and edits the per-parameter settings of the interactable on the node selected in the node
 * editor. Initialize fills the header, then the parameter dropdown from the interactable's catalog
 * definition, and loads the first parameter. Each parameter load first shows the catalog defaults,
 * then clears the scenario fields and refills them from the scenario builder's copy if it has one.
 * The public Update methods and the private listeners write user edits back into the builder under
 * the interactable identifier and the parameter title. Editing start, end, duration or speed
 * recomputes the paired duration or speed from the start-to-end difference.
 */
using Echo.Scenario;
using Echo.Shared;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace Echo.Create.UI
{
    public class CreateInteractableInformationPage : MonoBehaviour
    {
        /// <summary>
        /// Placeholder option shown as the only entry when the interactable defines no parameters,
        /// so the dropdown never appears empty.
        /// </summary>
        private const string NO_PARAMETERS_DROPDOWN_TEXT = "Geen Parameters";

        [Header("Header Components")]
        [SerializeField] private TMP_Text _interactableName;
        [SerializeField] private Image _interactableImage;

        [Header("Value Components")]
        [SerializeField] private TMP_InputField _inputDefaultValue;
        [SerializeField] private CreateDynamicInputField _inputStartValue;
        [SerializeField] private CreateDynamicInputField _inputEndValue;
        [SerializeField] private TMP_InputField _inputDurationOrSpeedValue;
        [SerializeField] private TMP_InputField _inputDelayValue;

        [Header("Localization")]
        [SerializeField] private LocalizedString _progressPlaceholderLabel;
        [SerializeField] private LocalizedString _progressUnavailableLabel;

        [Header("Toggles")]
        [SerializeField] private Toggle _relationEditorToggle;

        [Header("Option Components")]
        [SerializeField] private TMP_Dropdown _parameterDropdown;
        [SerializeField] private TMP_Dropdown _dropdownProgressType;

        [Header("Manager References")]
        [SerializeField] private ScenarioEditorUIManager _manager;

        /// <summary>
        /// Catalog definition of the interactable being edited. Its identifier is the key used to
        /// find the scenario copy in the builder.
        /// </summary>
        private InteractableData _defaultInteractableData;
        /// <summary>
        /// Catalog definition of the selected parameter. Its title is the key the builder uses for
        /// every per-parameter read and write on this page.
        /// </summary>
        private ParameterData _defaultParameterData;

        /// <summary>
        /// Subscriptions are paired one-to-one with the removals in OnDisable, so re-enabling the
        /// page never adds a second copy of a handler.
        /// </summary>
        private void OnEnable()
        {
            _parameterDropdown.onValueChanged.AddListener(OnParameterChange);
            _dropdownProgressType.onValueChanged.AddListener(OnProgressTypeChange);

            _inputStartValue.WildcardConfigurationChanged += OnStartValueWildcardConfigurationChanged;
            _inputStartValue.MediaBrowserButtonPressed += MediaButtonPressed;

            _inputEndValue.WildcardConfigurationChanged += OnEndValueWildcardConfigurationChanged;
            _inputEndValue.MediaBrowserButtonPressed += MediaButtonPressed;
        }

        private void OnDisable()
        {
            _parameterDropdown.onValueChanged.RemoveListener(OnParameterChange);
            _dropdownProgressType.onValueChanged.RemoveListener(OnProgressTypeChange);

            _inputStartValue.WildcardConfigurationChanged -= OnStartValueWildcardConfigurationChanged;
            _inputStartValue.MediaBrowserButtonPressed -= MediaButtonPressed;

            _inputEndValue.WildcardConfigurationChanged -= OnEndValueWildcardConfigurationChanged;
            _inputEndValue.MediaBrowserButtonPressed -= MediaButtonPressed;
        }

        /// <summary>
        /// Requires a selected node in the node editor. The header and body both read from that
        /// node's data entry.
        /// </summary>
        public void Initialize()
        {
            CreateDataEntry entry = _manager.NodeEditor.SelectedNode.DataEntry;
            InitializeHeader(entry);

            InitializeBody(entry);
        }

        private void InitializeHeader(CreateDataEntry dataEntry)
        {
            _interactableName.text = dataEntry.title;

            Sprite sprite = TextureUtility.TextureToSprite(dataEntry.thumbnail);
            _interactableImage.sprite = sprite;
        }

        private void InitializeBody(CreateDataEntry dataEntry)
        {
            // Everything below depends on this lookup. The dropdown options, the parameter list
            // index and all builder calls use this catalog definition.
            _defaultInteractableData = EchoCreate.interactables.GetInteractableByIdentifier(dataEntry.Identifier);
            FillParameterDropdown();

            List<ParameterData> parameters = _defaultInteractableData.interactableContent.parameters;
            // With no parameters the dropdown only holds the placeholder option, and no parameter
            // is loaded.
            if (parameters.Count != 0)
            {
                SetParameterData(parameters[0]);
            }
        }

        private void FillParameterDropdown()
        {
            // Options are rebuilt from scratch. Option i therefore matches parameters[i], which is
            // what OnParameterChange relies on.
            _parameterDropdown.options.Clear();

            List<ParameterData> parameters = _defaultInteractableData.interactableContent.parameters;
            bool hasParameters = parameters.Count != 0;
            _parameterDropdown.interactable = hasParameters;

            if (hasParameters)
            {
                foreach (ParameterData parameter in parameters)
                {
                    _parameterDropdown.options.Add(new TMP_Dropdown.OptionData(parameter.title));
                }
            }
            else
            {
                _parameterDropdown.options.Add(new TMP_Dropdown.OptionData(NO_PARAMETERS_DROPDOWN_TEXT));
            }

            // Selects the first entry without raising onValueChanged. This keeps OnParameterChange
            // from running here, because InitializeBody loads parameter 0 itself.
            _parameterDropdown.SetValueWithoutNotify(0);
            _parameterDropdown.RefreshShownValue();
        }

        private void OnParameterChange(int index)
        {
            // The dropdown index doubles as the list index, because FillParameterDropdown adds one
            // option per parameter in list order.
            ParameterData data = _defaultInteractableData.interactableContent.parameters[index];
            SetParameterData(data);
        }

        /// <summary>
        /// Loads a parameter in two passes. Defaults from the catalog come first, then the
        /// scenario's stored values, but only when the builder's copy of the interactable holds a
        /// parameter with this title.
        /// </summary>
        private void SetParameterData(ParameterData defaultParameterData)
        {
            _defaultParameterData = defaultParameterData;
            ParameterDataType dataType = ParameterUtility.GetParameterDataType(defaultParameterData);

            InitializeInputFields(defaultParameterData, dataType);

            InteractableData scenarioInteractableData = _manager.NodeEditor.builder.GetInteractable(_defaultInteractableData.interactableIdentifier);
            if (ParameterUtility.GetDataFromInteractableData(scenarioInteractableData, defaultParameterData.title, out ParameterData scenarioParameterData))
            {
                InitializeScenarioParameterData(scenarioParameterData, dataType);
            }
        }

        private void InitializeInputFields(ParameterData defaultData, ParameterDataType dataType)
        {
            InitializeDefaultValueInput(defaultData, dataType);

            _inputStartValue.Initialize(defaultData, dataType);
            _inputEndValue.Initialize(defaultData, dataType);

            string text = CreateInputUtility.GetTextForFieldValue(defaultData, "defaultValue", dataType);
            _inputStartValue.SetupInitialValue(text);

            SetDurationOrSpeedInputConfiguration(defaultData, dataType);
            SetDelayInputConfiguration(defaultData);

            // Runs last so that start, end, duration/speed and delay are empty before any scenario
            // values are filled in. If the scenario has no data for this parameter, they stay
            // empty instead of showing the previous parameter's values.
            SetScenarioParameterInputFieldsDirty();
        }

        /// <summary>
        /// Chooses one of three display modes. Wildcard and key-value parameters show converted
        /// text in a Standard field so the conversion is not filtered by a numeric content type.
        /// All other parameters get the content type, and optionally a validator, for their data
        /// type.
        /// </summary>
        private void InitializeDefaultValueInput(ParameterData defaultData, ParameterDataType dataType)
        {
            string text = CreateInputUtility.GetTextForFieldValue(defaultData, "defaultValue", dataType);

            if (ParameterUtility.UsesWildcardConfiguration(defaultData))
            {
                string wildcardText = CreateInputUtility.ConvertActualValueToWildcardText(defaultData, dataType, text);
                _inputDefaultValue.contentType = TMP_InputField.ContentType.Standard;
                _inputDefaultValue.text = wildcardText;
                return;
            }

            if (ParameterUtility.UsesKeyValuePairConfiguration(defaultData))
            {
                string keyValuePairjsonText = CreateInputUtility.ConvertActualValueToKeyValuePairText(defaultData, text);
                _inputDefaultValue.contentType = TMP_InputField.ContentType.Standard;
                _inputDefaultValue.text = keyValuePairjsonText;
                return;
            }

            InputFieldConfiguration configuration = CreateInputUtility.GetInputFieldConfiguration(dataType);

            _inputDefaultValue.contentType = configuration.contentType;
            // Character validation and the custom validator are only replaced for custom
            // configurations. Otherwise the field keeps whatever validation it already had.
            if (configuration.IsCustom)
            {
                _inputDefaultValue.characterValidation = configuration.charactervalidation;
                _inputDefaultValue.inputValidator = configuration.customValidator;
            }

            _inputDefaultValue.text = text;
        }

        private void InitializeScenarioParameterData(ParameterData scenarioData, ParameterDataType dataType)
        {
            CreateScenarioBuilder builder = _manager.NodeEditor.builder;
            string interactableIdentifier = _defaultInteractableData.interactableIdentifier;

            // Wildcard state is keyed by the catalog parameter, not the scenario copy.
            if (ParameterUtility.UsesWildcardConfiguration(_defaultParameterData))
            {
                ParameterWildcardConfiguration configuration = builder.GetParameterWildcardConfiguration(interactableIdentifier, scenarioData.title);
                
                // A stored 1 is the integer form of a ParameterInputFieldType written by the
                // wildcard handlers below. The toggle gets the opposite state of the wildcard
                // input flag.
                bool startValueSet = configuration.startValue == 1;
                _inputStartValue.SetWildcardToggleState(startValueSet == false);
                _inputStartValue.SetWildcardInput(startValueSet);

                bool endValueSet = configuration.endValue == 1;
                _inputEndValue.SetWildcardToggleState(endValueSet == false);
                _inputEndValue.SetWildcardInput(endValueSet);
            }

            _inputStartValue.SetTextWithoutNotify(CreateInputUtility.GetTextForFieldValue(scenarioData, "startValue", dataType));
            _inputEndValue.SetTextWithoutNotify(CreateInputUtility.GetTextForFieldValue(scenarioData, "endValue", dataType));

            // The dropdown must be set before SetDurationOrSpeedWithoutNotify, because that method
            // reads the dropdown to decide whether to show the stored duration or the stored
            // speed.
            ParameterProgressType progressType = builder.GetParameterProgressType(interactableIdentifier, scenarioData.title);
            _dropdownProgressType.SetValueWithoutNotify((int)progressType);
            SetDurationOrSpeedWithoutNotify(scenarioData);

            _inputDelayValue.SetTextWithoutNotify(ParameterUtility.GetFieldValue<float>(scenarioData, "delay").ToString());
        }

        private void SetScenarioParameterInputFieldsDirty()
        {
            _inputStartValue.SetTextWithoutNotify(string.Empty);
            _inputEndValue.SetTextWithoutNotify(string.Empty);
            SetDurationOrSpeedInputWithoutNotify(string.Empty);
            _inputDelayValue.SetTextWithoutNotify(string.Empty);
        }

        /// <summary>
        /// Shows the stored value that matches the current mode: duration for
        /// ENDING_VALUE_WITH_DURATION, speed for ENDING_VALUE_WITH_SPEED. Any other mode leaves the
        /// field untouched.
        /// </summary>
        private void SetDurationOrSpeedWithoutNotify(ParameterData data)
        {
            ParameterProgressType progressType = (ParameterProgressType)_dropdownProgressType.value;
            switch (progressType)
            {
                case ParameterProgressType.ENDING_VALUE_WITH_DURATION:
                    UpdateDurationOrSpeedInputFieldIfInteractable(ParameterUtility.GetFieldValue<float>(data, "duration").ToString());
                    break;
                case ParameterProgressType.ENDING_VALUE_WITH_SPEED:
                    UpdateDurationOrSpeedInputFieldIfInteractable(ParameterUtility.GetFieldValue<float>(data, "speed").ToString());
                    break;
            }
        }

        /// <summary>
        /// One flag governs both the value field and the progress type dropdown. When it is false,
        /// the placeholder switches to the unavailable label and the text is cleared. Later writes
        /// through UpdateDurationOrSpeedInputFieldIfInteractable then skip the field, so it stays
        /// empty.
        /// </summary>
        private void SetDurationOrSpeedInputConfiguration(ParameterData defaultData, ParameterDataType dataType)
        {
            bool configurable = CreateInputUtility.GetInteractabilityForDurationOrSpeedInput(defaultData, dataType);
            _inputDurationOrSpeedValue.interactable = configurable;
            _dropdownProgressType.interactable = configurable;

            TMP_Text inputFieldPlaceholderText = _inputDurationOrSpeedValue.placeholder.GetComponent<TMP_Text>();
            if (configurable)
            {
                LocalizationUtility.SetLocalizedString(inputFieldPlaceholderText, _progressPlaceholderLabel);
            }
            else
            {
                LocalizationUtility.SetLocalizedString(inputFieldPlaceholderText, _progressUnavailableLabel);
                _inputDurationOrSpeedValue.SetTextWithoutNotify(string.Empty);
            }
        }

        private void SetDelayInputConfiguration(ParameterData data)
        {
            _inputDelayValue.interactable = ParameterUtility.GetConfigurable(data);
        }

        private void SetDurationOrSpeedInputWithoutNotify(string text)
        {
            ParameterProgressType progressType = (ParameterProgressType)_dropdownProgressType.value;
            switch (progressType)
            {
                case ParameterProgressType.ENDING_VALUE_WITH_DURATION:
                    UpdateDurationOrSpeedInputFieldIfInteractable(text);
                    break;
                case ParameterProgressType.ENDING_VALUE_WITH_SPEED:
                    UpdateDurationOrSpeedInputFieldIfInteractable(text);
                    break;
            }
        }

        /// <summary>
        /// Parses the text according to the parameter's data type and stores it as the scenario
        /// start value. FLOAT parameters are stored as float when they use a wildcard configuration
        /// and as decimal otherwise. Data types outside the four cases store nothing, but the
        /// refresh below still runs.
        /// </summary>
        public void UpdateStartValue(string text)
        {
            CreateScenarioBuilder builder = _manager.NodeEditor.builder;

            ParameterDataType dataType = ParameterUtility.GetParameterDataType(_defaultParameterData);
            switch (dataType)
            {
                case ParameterDataType.FLOAT:
                    if (ParameterUtility.UsesWildcardConfiguration(_defaultParameterData))
                    {
                        float floatNumber = ParameterUtility.ParseFloatText(text);
                        builder.UpdateStartOrEndValue(_defaultInteractableData, _defaultParameterData.title, "startValue", floatNumber);
                    }
                    else
                    {
                        decimal doubleNumber = ParameterUtility.ParseDecimalText(text);
                        builder.UpdateStartOrEndValue(_defaultInteractableData, _defaultParameterData.title, "startValue", doubleNumber);
                    }
                    break;
                case ParameterDataType.INT:
                    int intNumber = ParameterUtility.ParseIntText(text);
                    builder.UpdateStartOrEndValue(_defaultInteractableData, _defaultParameterData.title, "startValue", intNumber);
                    break;
                case ParameterDataType.BOOLEAN:
                    bool booleanValue = ParameterUtility.GetBooleanRepresentationOfString(_defaultParameterData, text);
                    builder.UpdateStartOrEndValue(_defaultInteractableData, _defaultParameterData.title, "startValue", booleanValue);
                    break;
                case ParameterDataType.STRING:
                    builder.UpdateStartOrEndValue(_defaultInteractableData, _defaultParameterData.title, "startValue", text);
                    break;
            }

            // A new start value changes the start-to-end difference, so the derived duration or
            // speed is recomputed.
            RefreshDurationAndSpeedValue();
        }

        /// <summary>
        /// Mirrors UpdateStartValue, but writes the end value of the scenario parameter.
        /// </summary>
        public void UpdateEndValue(string text)
        {
            CreateScenarioBuilder builder = _manager.NodeEditor.builder;

            ParameterDataType dataType = ParameterUtility.GetParameterDataType(_defaultParameterData);
            switch (dataType)
            {
                case ParameterDataType.FLOAT:
                    if (ParameterUtility.UsesWildcardConfiguration(_defaultParameterData))
                    {
                        float floatValue = ParameterUtility.ParseFloatText(text);
                        builder.UpdateStartOrEndValue(_defaultInteractableData, _defaultParameterData.title, "endValue", floatValue);
                    }
                    else
                    {
                        decimal doubleValue = ParameterUtility.ParseDecimalText(text);
                        builder.UpdateStartOrEndValue(_defaultInteractableData, _defaultParameterData.title, "endValue", doubleValue);
                    }
                    break;
                case ParameterDataType.INT:
                    int intValue = ParameterUtility.ParseIntText(text);
                    builder.UpdateStartOrEndValue(_defaultInteractableData, _defaultParameterData.title, "endValue", intValue);
                    break;
                case ParameterDataType.BOOLEAN:
                    bool booleanValue = ParameterUtility.GetBooleanRepresentationOfString(_defaultParameterData, text);
                    builder.UpdateStartOrEndValue(_defaultInteractableData, _defaultParameterData.title, "endValue", booleanValue);
                    break;
                case ParameterDataType.STRING:
                    builder.UpdateStartOrEndValue(_defaultInteractableData, _defaultParameterData.title, "endValue", text);
                    break;
            }

            RefreshDurationAndSpeedValue();
        }

        /// <summary>
        /// Stores the typed number in the field the dropdown selects and derives the other one from
        /// the start-to-end difference. For example, a difference of 10 with duration 2 stores
        /// speed 5, and a difference of 10 with speed 5 stores duration 2.
        /// </summary>
        public void UpdateDurationOrSpeed(string text)
        {
            // Return when the value is not a number
            if (!float.TryParse(text, out float result))
            {
                return;
            }

            // Return when data could not be found, this should not be true
            InteractableData data = _manager.NodeEditor.builder.GetInteractable(_defaultInteractableData.interactableIdentifier);
            if(!ParameterUtility.GetDataFromInteractableData(data, _defaultParameterData.title, out ParameterData scenarioData))
            {
                return;
            }

            ParameterProgressType progressType = (ParameterProgressType)_dropdownProgressType.value;
            
            ParameterDataType dataType = ParameterUtility.GetParameterDataType(_defaultParameterData);
            string startValueText = CreateInputUtility.GetTextForFieldValue(scenarioData, "startValue", dataType);
            string endValueText = CreateInputUtility.GetTextForFieldValue(scenarioData, "endValue", dataType);
            // The difference is read from the builder's stored start and end values, not from the
            // input fields.
            float difference = CreateInputUtility.GetDifferenceBetweenStartAndEndValueText(scenarioData, startValueText, endValueText, dataType);

            switch (progressType)
            {
                case ParameterProgressType.ENDING_VALUE_WITH_DURATION:

                    // Duration is dirty so update it and then calculate the speed with the difference
                    UpdateDurationValue(text);
                    // A zero input yields 0 instead of dividing by zero. A division by zero would
                    // produce an infinite float, and the decimal cast cannot represent that.
                    float calculatedSpeed = (result == 0) ? 0 : (difference / result);
                    UpdateSpeedValue((decimal)calculatedSpeed);
                    break;
                case ParameterProgressType.ENDING_VALUE_WITH_SPEED:

                    // Speed is dirty so update it and then calculate the duration with the difference
                    UpdateSpeedValue(text);
                    float calculatedDuration = (result == 0) ? 0 : (difference / result);
                    UpdateDurationValue((decimal)calculatedDuration);
                    break;
            }
        }

        /// <summary>
        /// Keeps the user's chosen quantity fixed and recomputes the other after a start or end
        /// change. In duration mode the stored speed is kept: a difference of 20 with speed 5 gives
        /// duration 4. Wildcard parameters are skipped entirely.
        /// </summary>
        private void RefreshDurationAndSpeedValue()
        {
            ParameterDataType dataType = ParameterUtility.GetParameterDataType(_defaultParameterData);
            if (ParameterUtility.UsesWildcardConfiguration(_defaultParameterData))
            {
                return;
            }

            // Return when data could not be found, this should not be true
            InteractableData data = _manager.NodeEditor.builder.GetInteractable(_defaultInteractableData.interactableIdentifier);
            if (!ParameterUtility.GetDataFromInteractableData(data, _defaultParameterData.title, out ParameterData scenarioData))
            {
                return;
            }

            ParameterProgressType progressType = (ParameterProgressType)_dropdownProgressType.value;

            string startValueText = CreateInputUtility.GetTextForFieldValue(scenarioData, "startValue", dataType);
            string endValueText = CreateInputUtility.GetTextForFieldValue(scenarioData, "endValue", dataType);
            float difference = CreateInputUtility.GetDifferenceBetweenStartAndEndValueText(scenarioData, startValueText, endValueText, dataType);

            switch (progressType)
            {
                case ParameterProgressType.ENDING_VALUE_WITH_DURATION:

                    // Recalculate the duration from the stored speed
                    float speed = ParameterUtility.GetFieldValue<float>(scenarioData, "speed");
                    // Both the input field and the builder receive the recalculated duration. In
                    // this mode the field shows the duration, the quantity being derived.
                    float recalculatedDuration = (speed == 0) ? 0 : (difference / speed);

                    UpdateDurationOrSpeedInputFieldIfInteractable(recalculatedDuration.ToString());
                    UpdateDurationValue((decimal)recalculatedDuration);
                    break;
                case ParameterProgressType.ENDING_VALUE_WITH_SPEED:

                    // Recalculate the speed from the stored duration
                    float duration = ParameterUtility.GetFieldValue<float>(scenarioData, "duration");
                    // With a stored duration of 0 the speed becomes 0, so the division by zero and
                    // the decimal overflow are avoided.
                    float recalculatedSpeed = (duration == 0) ? 0 : (difference / duration);

                    UpdateDurationOrSpeedInputFieldIfInteractable(recalculatedSpeed.ToString());
                    UpdateSpeedValue((decimal)recalculatedSpeed);
                    break;
            }
        }

        /// <summary>
        /// Every programmatic write to the duration/speed field goes through here. A field made
        /// non-interactable by SetDurationOrSpeedInputConfiguration therefore keeps its cleared
        /// text.
        /// </summary>
        private void UpdateDurationOrSpeedInputFieldIfInteractable(string text)
        {
            if (_inputDurationOrSpeedValue.interactable == false)
            {
                return;
            }

            _inputDurationOrSpeedValue.SetTextWithoutNotify(text);
        }

        /// <summary>
        /// Text overloads parse into decimal and forward to the decimal overloads, which write to
        /// the builder under the current parameter's title.
        /// </summary>
        private void UpdateDurationValue(string text)
        {
            decimal duration = ParameterUtility.ParseDecimalText(text);
            UpdateDurationValue(duration);
        }

        private void UpdateDurationValue(decimal value)
        {
            _manager.NodeEditor.builder.UpdateDuration(_defaultInteractableData, _defaultParameterData.title, value);
        }

        private void UpdateSpeedValue(string text)
        {
            decimal speed = ParameterUtility.ParseDecimalText(text);
            UpdateSpeedValue(speed);
        }

        private void UpdateSpeedValue(decimal value)
        {
            _manager.NodeEditor.builder.UpdateSpeed(_defaultInteractableData, _defaultParameterData.title, value);
        }

        /// <summary>
        /// Parses the delay text as decimal and writes it to the builder's copy of the current
        /// parameter.
        /// </summary>
        public void UpdateDelayValue(string text)
        {
            CreateScenarioBuilder builder = _manager.NodeEditor.builder;
            decimal delay = ParameterUtility.ParseDecimalText(text);
            builder.UpdateDelay(_defaultInteractableData, _defaultParameterData.title, delay);
        }

        /// <summary>
        /// Switching modes first shows the stored value for the newly chosen quantity, then records
        /// the new progress type in the builder. If the scenario has no data for this parameter,
        /// the new mode is not recorded.
        /// </summary>
        private void OnProgressTypeChange(int index)
        {
            CreateScenarioBuilder builder = _manager.NodeEditor.builder;

            // Return when data could not be found, this should not be true
            InteractableData data = builder.GetInteractable(_defaultInteractableData.interactableIdentifier);
            if (!ParameterUtility.GetDataFromInteractableData(data, _defaultParameterData.title, out ParameterData scenarioData))
            {
                return;
            }

            ParameterProgressType progressType = (ParameterProgressType)index;
            switch (progressType)
            {
                case ParameterProgressType.ENDING_VALUE_WITH_DURATION:
                    float duration = ParameterUtility.GetFieldValue<float>(scenarioData, "duration");
                    UpdateDurationOrSpeedInputFieldIfInteractable(duration.ToString());
                    break;
                case ParameterProgressType.ENDING_VALUE_WITH_SPEED:
                    float speed = ParameterUtility.GetFieldValue<float>(scenarioData, "speed");
                    UpdateDurationOrSpeedInputFieldIfInteractable(speed.ToString());
                    break;
            }

            builder.UpdateProgressType(_defaultInteractableData.interactableIdentifier, _defaultParameterData.title, progressType);
        }

        /// <summary>
        /// Read-modify-write of the parameter's wildcard configuration. Only the start entry
        /// changes, and the end entry is written back as it was read.
        /// </summary>
        private void OnStartValueWildcardConfigurationChanged(ParameterInputFieldType newInputField)
        {
            CreateScenarioBuilder builder = _manager.NodeEditor.builder;
            
            string identifier = _defaultInteractableData.interactableIdentifier;
            string key = _defaultParameterData.title;

            ParameterWildcardConfiguration configuration = builder.GetParameterWildcardConfiguration(identifier, key);
            configuration.startValue = (int)newInputField;
            builder.UpdateWildcardConfiguration(identifier, key, configuration);
        }

        private void MediaButtonPressed()
        {
            _manager.MediaBrowser.Open();
        }

        /// <summary>
        /// Same read-modify-write as the start handler, but only the end entry is replaced.
        /// </summary>
        private void OnEndValueWildcardConfigurationChanged(ParameterInputFieldType newInputField)
        {
            string identifier = _defaultInteractableData.interactableIdentifier;
            string key = _defaultParameterData.title;

            CreateScenarioBuilder builder = _manager.NodeEditor.builder;
            ParameterWildcardConfiguration configuration = builder.GetParameterWildcardConfiguration(identifier, key);
            configuration.endValue = (int)newInputField;
            builder.UpdateWildcardConfiguration(identifier, key, configuration);
        }

        public void ResetInterface()
        {
            _relationEditorToggle.isOn = false;
        }

        /// <summary>
        /// The exit notification is ignored while this page is inactive or disabled, so hidden
        /// input fields are not updated.
        /// </summary>
        public void OnMediaBrowserExited()
        {
            if (isActiveAndEnabled == false)
            {
                return;
            }

            _inputStartValue.OnMediaBrowserExited();
            _inputEndValue.OnMediaBrowserExited();
        }
    }
}
