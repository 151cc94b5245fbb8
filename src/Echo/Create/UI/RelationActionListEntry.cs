/*
 * Edits one action of a relation in the create UI. It fills dropdowns and input fields from the
 * chosen interactable and parameter, and writes each user change back into one ConditionActionData
 * record. Initialize stores the owning RelationListEntry and applies its defaults.
 * InitializeFromActionData reads that owner too, so it can only run after Initialize and then
 * restores saved values over the defaults. The UI callbacks update the shared _actionData and
 * raise DataChanged. They send any exception to the owner's manager through OnVatalExceptionCaught
 * instead of letting it propagate.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using TMPro;
using Echo.Scenario;
using Newtonsoft.Json.Linq;
using UnityEngine.Localization;
using Object = UnityEngine.Object;

namespace Echo.Create.UI
{
    /// <summary>
    /// UI row for one condition action. Choosing an interactable or a parameter resets the action's
    /// timing fields to defaults and rebuilds every input that depends on the parameter's data
    /// type.
    /// </summary>
    public class RelationActionListEntry : MonoBehaviour
    {
        /// <summary>
        /// Raised after every successful edit through a UI callback. It is not raised by the
        /// initialization methods, which write to the widgets without notifying.
        /// </summary>
        public event Action<RelationActionListEntry> DataChanged;

        [Header("Components")]
        [SerializeField] private TMP_Dropdown _interactableDropdown;
        [SerializeField] private TMP_Dropdown _parameterDropdown;
        [SerializeField] private TMP_Dropdown _dropdownProgressType;
        [SerializeField] private TMP_InputField _inputDurationOrSpeedValue;
        [SerializeField] private TMP_InputField _inputDelayValue;
        [SerializeField] private CreateDynamicInputField _inputEndValue;
        [SerializeField] private TMP_Dropdown _behaviourDropdown;
        [Space]
        [SerializeField] private TMP_Text _endValueLabelText;

        [Header("Localization")]
        [SerializeField] private LocalizedString _increaseWithSpeed;
        [SerializeField] private LocalizedString _decreaseWithSpeed;
        [SerializeField] private LocalizedString _maxIncreaseLabel;
        [SerializeField] private LocalizedString _maxDecreaseLabel;
        [SerializeField] private LocalizedString _endValueLabel;
        /// <summary>
        /// The placeholder shown when duration or speed can be edited. The unavailable label below
        /// replaces it when editing is disabled for the selected parameter.
        /// </summary>
        [SerializeField] private LocalizedString _progressPlaceholderLabel;
        [SerializeField] private LocalizedString _progressUnavailableLabel;

        /// <summary>
        /// The owner that supplies available interactables, default selections, the manager and
        /// action removal. It is set only by Initialize.
        /// </summary>
        private RelationListEntry _relationListEntry;
        /// <summary>
        /// The working record that every handler edits and that ActionData exposes. The
        /// Update/SetDefault helpers overwrite parts of it whenever the selection changes.
        /// </summary>
        private ConditionActionData _actionData;
        /// <summary>
        /// Determines which parameters the parameter dropdown lists.
        /// </summary>
        private InteractableData _selectedInteractable;
        /// <summary>
        /// Determines the data type used to configure the end-value field, the progress options and
        /// whether duration or speed can be edited.
        /// </summary>
        private ParameterData _selectedParameter;

        public ConditionActionData ActionData => _actionData;

        private void OnEnable()
        {
            _inputEndValue.MediaBrowserButtonPressed += OnMediaButtonPressed;
        }

        private void OnDisable()
        {
            // Drops every subscriber when the entry is disabled, so listeners must subscribe again
            // after the entry is re-enabled.
            DataChanged = null;
            _inputEndValue.MediaBrowserButtonPressed -= OnMediaButtonPressed;
        }

        public void Initialize(RelationListEntry entry)
        {
            _relationListEntry = entry;

            // The interactable is selected before the parameter because the parameter defaults
            // then reset the timing fields that the later init steps read from _actionData.
            var defaultSelectedInteractable = _relationListEntry.GetDefaultInteractableForAction();
            UpdateSelectedInteractable(defaultSelectedInteractable);

            var defaultSelectedParameter = _relationListEntry.GetDefaultParameterForAction();
            UpdateSelectedParameter(defaultSelectedParameter);

            var interactableList = _relationListEntry.GetAvailableInteractables();
            // This is the position in the full array. The dropdown index below is counted only
            // among configurable interactables. For example, in [A not configurable, B, C], B is
            // at 1 here but at 0 in the dropdown.
            var interactableIndex = Array.FindIndex(interactableList, data => data.interactableIdentifier == defaultSelectedInteractable.interactableIdentifier);
            var interactableDropdownIndex = interactableList
                .Where(data => data.IsConfigurable())
                .ToList()
                .FindIndex(data => data.interactableIdentifier == defaultSelectedInteractable.interactableIdentifier);

            RefreshInteractableDropdownOptions(interactableDropdownIndex);

            var parameters = defaultSelectedInteractable.interactableContent.parameters;
            var parameterCount = parameters.Count;

            var parameterIndex = interactableIndex == 1 || parameterCount == 1
                ? 0
                : 1; // We want the second parameter if our interactable is the second current interactable in the scene and it has multiple possible parameters to affect.

            RefreshParameterDropdownOptions(parameterIndex);

            // Writes the default end value to both the field and _actionData.newEndValue. The next
            // call then configures the field for the parameter's data type.
            InitializeValueInputFieldDefaultValue();
            InitializeValueInputFieldConfiguration();

            // Reads the progress type, duration, delay and speed that were just reset by
            // SetDefaultActionDataValues. With progress type 0, speed 1 and delay 0, the field
            // shows the duration and the delay shows 0.
            InitializeSpeedOrDurationAndDelayDefaultValue();
            InitializeOptionalProgressDropdownOptions();
            InitializeBehaviourDropdownOptions();
        }

        public void InitializeFromActionData(ConditionActionData actionData)
        {
            // The saved identifier must be among the available interactables, because the index
            // found here is used directly on the array.
            var interactableDataArray = _relationListEntry.GetAvailableInteractables();
            var interactableIndex = Array.FindIndex(interactableDataArray, data =>
                data.interactableIdentifier == actionData.interactableIdentifier);
            // Like the parameter update below, this overwrites parts of _actionData with defaults.
            // The field assignment at the end replaces them with the saved record.
            UpdateSelectedInteractable(interactableDataArray[interactableIndex]);
            RefreshInteractableDropdownOptions(interactableDataArray
                .Where(data => data.IsConfigurable())
                .ToList()
                .FindIndex(data => data.interactableIdentifier == actionData.interactableIdentifier));

            var parametersList = _selectedInteractable.interactableContent.parameters;
            // Parameters are matched by title, not by identifier.
            var parameterIndex = parametersList.FindIndex(data => data.title == actionData.parameterTitle);

            if (parameterIndex == -1)
            {
                Debug.LogError($"Could not find parameter {actionData.parameterTitle} in interactable {actionData.interactableTitle}. Using first parameter as fallback.");
                parameterIndex = 0;
            }

            UpdateSelectedParameter(parametersList[parameterIndex]);
            // The dropdown lists only configurable parameters, so the index is looked up again in
            // that filtered list by title.
            RefreshParameterDropdownOptions(parametersList.Where(data => data.GetConfigurable()).ToList().FindIndex(data => data.title == parametersList[parameterIndex].title));
            // The optional progress options must exist before the saved progress type is selected,
            // or an increase or decrease index would have no matching option.
            InitializeOptionalProgressDropdownOptions();

            var progressTypeIndex = actionData.progressType;
            _dropdownProgressType.SetValueWithoutNotify(progressTypeIndex);
            InitializeInputDurationOrSpeedFromActionData(actionData);

            var delayText = actionData.delay.ToString(CultureInfo.InvariantCulture);
            _inputDelayValue.SetTextWithoutNotify(delayText);

            // Reconfigures the end-value field for the parameter type first. It then overrides the
            // default text with the saved value.
            InitializeInputEndValueFromActionData(actionData);

            var behaviourDropdownIndex = CreateInputUtility.GetBehaviourDropdownIndexFromBool(actionData.updatesDefaultBehaviour);
            _behaviourDropdown.SetValueWithoutNotify(behaviourDropdownIndex);

            // Adopts the saved record last, so the UI, which was filled from actionData, and
            // _actionData agree.
            _actionData = actionData;
        }

        private void InitializeInputDurationOrSpeedFromActionData(ConditionActionData actionData)
        {
            // The dropdown index is cast straight to the enum. The two fixed options plus the
            // optional increase and decrease options must follow the enum's order.
            var progressType = (ParameterProgressType)actionData.progressType;

            switch (progressType)
            {
                // Only the duration mode shows the duration. The other three modes show speed, and
                // only the increase and decrease modes change the end-value label.
                case ParameterProgressType.ENDING_VALUE_WITH_DURATION:
                    var durationText = actionData.duration.ToString(CultureInfo.InvariantCulture);
                    _inputDurationOrSpeedValue.SetTextWithoutNotify(durationText);

                    LocalizationUtility.SetLocalizedString(_endValueLabelText, _endValueLabel);
                    break;
                case ParameterProgressType.ENDING_VALUE_WITH_SPEED:
                    var speedText = actionData.speed.ToString(CultureInfo.InvariantCulture);
                    _inputDurationOrSpeedValue.SetTextWithoutNotify(speedText);

                    LocalizationUtility.SetLocalizedString(_endValueLabelText, _endValueLabel);
                    break;
                case ParameterProgressType.INCREASING_VALUE_WITH_SPEED:
                    var increaseSpeedText = actionData.speed.ToString(CultureInfo.InvariantCulture);
                    _inputDurationOrSpeedValue.SetTextWithoutNotify(increaseSpeedText);

                    LocalizationUtility.SetLocalizedString(_endValueLabelText, _maxIncreaseLabel);
                    break;
                case ParameterProgressType.DECREASING_VALUE_WITH_SPEED:
                    var decreaseSpeedText = actionData.speed.ToString(CultureInfo.InvariantCulture);
                    _inputDurationOrSpeedValue.SetTextWithoutNotify(decreaseSpeedText);

                    LocalizationUtility.SetLocalizedString(_endValueLabelText, _maxDecreaseLabel);
                    break;
            }

            var selectedParameterDataType = _selectedParameter.GetParameterDataType();
            var interactableDurationOrSpeedInput = CreateInputUtility.GetInteractabilityForDurationOrSpeedInput(_selectedParameter, selectedParameterDataType);
            var inputPlaceholderText = _inputDurationOrSpeedValue.placeholder.GetComponent<TMP_Text>();

            if (interactableDurationOrSpeedInput)
            {
                LocalizationUtility.SetLocalizedString(inputPlaceholderText, _progressPlaceholderLabel);
                _inputDurationOrSpeedValue.interactable = true;
            }
            else
            {
                LocalizationUtility.SetLocalizedString(inputPlaceholderText, _progressUnavailableLabel);
                // When the parameter does not allow duration or speed, the field is emptied and
                // locked, but the stored duration and speed are left as they are.
                _inputDurationOrSpeedValue.SetTextWithoutNotify(string.Empty);
                _inputDurationOrSpeedValue.interactable = false;
            }
        }

        private void InitializeInputEndValueFromActionData(ConditionActionData actionData)
        {
            InitializeValueInputFieldConfiguration();

            var parameterDataType = _selectedParameter.GetParameterDataType();

            if (_selectedParameter.UsesWildcardConfiguration())
            {
                var usesWildcardValue = CreateInputUtility.UsesWildcardValue(actionData, _selectedParameter, parameterDataType);
                // The toggle state is the negation of the wildcard flag, while the wildcard input
                // receives the flag itself.
                _inputEndValue.SetWildcardToggleState(!usesWildcardValue);
                _inputEndValue.SetWildcardInput(usesWildcardValue);
            }

            var stringValue = CreateInputUtility.GetTextForFieldValue(actionData, _selectedParameter);
            _inputEndValue.SetTextWithoutNotify(stringValue);
        }

        private void RefreshInteractableDropdownOptions(int indexToSelect)
        {
            // Option text is the interactable's title, and the selection is set without notify, so
            // no change handler runs.
            _interactableDropdown.ClearOptions();
            var options = _relationListEntry
                .GetAvailableInteractables()
                .Where(data => 
                    data.interactableContent.parameters.Any(parameter => parameter.GetConfigurable()))
                .Select(data => new TMP_Dropdown.OptionData(data.interactableContent.title))
                .ToList();

            _interactableDropdown.AddOptions(options);
            _interactableDropdown.SetValueWithoutNotify(indexToSelect);
        }

        private void RefreshParameterDropdownOptions(int indexToSelect)
        {
            _parameterDropdown.ClearOptions();
            // Lists configurable parameters only. An index of 0 selects the first configurable
            // one, which OnInteractableDropdownValueChanged relies on.
            var options = _selectedInteractable.interactableContent.parameters
                .Where(data => data.GetConfigurable())
                .Select(data => new TMP_Dropdown.OptionData(data.title))
                .ToList();

            _parameterDropdown.AddOptions(options);
            _parameterDropdown.SetValueWithoutNotify(indexToSelect);
        }

        private void InitializeValueInputFieldConfiguration()
        {
            var dataType = _selectedParameter.GetParameterDataType();
            _inputEndValue.Initialize(_selectedParameter, dataType);
            // Builds the text from the parameter's "defaultValue" entry, converted for the data
            // type.
            var textData = CreateInputUtility.GetTextForFieldValue(_selectedParameter, "defaultValue", dataType);
            _inputEndValue.SetupInitialValue(textData);
        }

        private void InitializeValueInputFieldDefaultValue()
        {
            var dataType = _selectedParameter.GetParameterDataType();
            var textData = CreateInputUtility.GetTextForFieldValue(_selectedParameter, "defaultValue", dataType);
            _inputEndValue.SetTextWithoutNotify(textData);
            // Keeps the stored end value in step with the default text shown in the field.
            _actionData.newEndValue = _selectedParameter.GetDefaultJValue(dataType);
        }

        private void InitializeSpeedOrDurationAndDelayDefaultValue()
        {
            // Shared by the first-time setup and both selection handlers. In each case _actionData
            // has just been reset, so the fields show the default timing values.
            var progressType = (ParameterProgressType)_actionData.progressType;

            switch (progressType)
            {
                case ParameterProgressType.ENDING_VALUE_WITH_DURATION:
                    var durationText = _actionData.duration.ToString(CultureInfo.InvariantCulture);
                    _inputDurationOrSpeedValue.SetTextWithoutNotify(durationText);

                    LocalizationUtility.SetLocalizedString(_endValueLabelText, _endValueLabel);
                    break;
                case ParameterProgressType.ENDING_VALUE_WITH_SPEED:
                    var speedText = _actionData.speed.ToString(CultureInfo.InvariantCulture);
                    _inputDurationOrSpeedValue.SetTextWithoutNotify(speedText);

                    LocalizationUtility.SetLocalizedString(_endValueLabelText, _endValueLabel);
                    break;
                case ParameterProgressType.INCREASING_VALUE_WITH_SPEED:
                    var increaseSpeedText = _actionData.speed.ToString(CultureInfo.InvariantCulture);
                    _inputDurationOrSpeedValue.SetTextWithoutNotify(increaseSpeedText);

                    LocalizationUtility.SetLocalizedString(_endValueLabelText, _maxIncreaseLabel);
                    break;
                case ParameterProgressType.DECREASING_VALUE_WITH_SPEED:
                    var decreaseSpeedText = _actionData.speed.ToString(CultureInfo.InvariantCulture);
                    _inputDurationOrSpeedValue.SetTextWithoutNotify(decreaseSpeedText);

                    LocalizationUtility.SetLocalizedString(_endValueLabelText, _maxDecreaseLabel);
                    break;
            }

            var parameterDataType = _selectedParameter.GetParameterDataType();
            var interactableDurationOrSpeedInput = CreateInputUtility.GetInteractabilityForDurationOrSpeedInput(_selectedParameter, parameterDataType);
            var inputPlaceholderText = _inputDurationOrSpeedValue.placeholder.GetComponent<TMP_Text>();

            if (interactableDurationOrSpeedInput)
            {
                LocalizationUtility.SetLocalizedString(inputPlaceholderText, _progressPlaceholderLabel);
                _inputDurationOrSpeedValue.interactable = true;
            }
            else
            {
                LocalizationUtility.SetLocalizedString(inputPlaceholderText, _progressUnavailableLabel);
                _inputDurationOrSpeedValue.SetTextWithoutNotify(string.Empty);
                _inputDurationOrSpeedValue.interactable = false;
            }

            // The delay is shown in every mode and is never locked, unlike duration or speed.
            var delayText = _actionData.delay.ToString(CultureInfo.InvariantCulture);
            _inputDelayValue.SetTextWithoutNotify(delayText);
        }

        private void InitializeOptionalProgressDropdownOptions()
        {
            var dataType = _selectedParameter.GetParameterDataType();
            // The dropdown's own option list is edited in place.
            var currentOptionsCount = _dropdownProgressType.options;

            if (currentOptionsCount.Count != 2)
            {
                // Keeps only the first two options, the ending-value modes, before appending the
                // type-specific ones. For example, four options become two, and then increase
                // and/or decrease are added back.
                currentOptionsCount.RemoveRange(2, currentOptionsCount.Count - 2);
            }

            if (dataType.AllowsForIncrease())
            {
                LocalizationUtility.AddLocalizedOption(_dropdownProgressType, _increaseWithSpeed);
            }

            if (dataType.AllowsForDecrease())
            {
                LocalizationUtility.AddLocalizedOption(_dropdownProgressType, _decreaseWithSpeed);
            }

            // Uses the same rule as the duration/speed field, so both are locked together.
            _dropdownProgressType.interactable = CreateInputUtility.GetInteractabilityForDurationOrSpeedInput(_selectedParameter, dataType);
        }
        
        private void InitializeBehaviourDropdownOptions()
        {
            // New actions default to updating the default behaviour, matching the true set in
            // SetDefaultActionDataValues.
            var behaviourDropdownIndex = CreateInputUtility.GetBehaviourDropdownIndexFromBool(true);
            _behaviourDropdown.SetValueWithoutNotify(behaviourDropdownIndex);
        }

        public void RemoveAction()
        {
            // The owner handles removing this entry.
            _relationListEntry.RemoveAction(this);
        }

        public void OnInteractableDropdownValueChanged(int index)
        {
            try
            {
                // The index is counted among configurable interactables of
                // RelationalInteractableData and must line up with the list built for the
                // dropdown.
                var interactable = _relationListEntry.RelationalInteractableData
                    .Where(data => data.IsConfigurable())
                    .ElementAt(index);
                UpdateSelectedInteractable(interactable);
                
                var parameter = interactable.interactableContent.parameters.GetFirstConfigurableParameter(); // We assume the interactable was not added if no configurable parameter was found.
                // Also resets the progress type, duration, delay, speed and behaviour flag.
                UpdateSelectedParameter(parameter);
                // Selects the first configurable parameter, which is the same one
                // GetFirstConfigurableParameter chose.
                RefreshParameterDropdownOptions(0);
                InitializeSpeedOrDurationAndDelayDefaultValue();
                InitializeValueInputFieldConfiguration();
                InitializeValueInputFieldDefaultValue();
                InitializeOptionalProgressDropdownOptions();

                // After the reset this is true, so the behaviour dropdown returns to its default.
                var behaviourIndex = CreateInputUtility.GetBehaviourDropdownIndexFromBool(_actionData.updatesDefaultBehaviour);
                _behaviourDropdown.SetValueWithoutNotify(behaviourIndex);
                
                DataChanged?.Invoke(this);
            }
            catch (Exception exception)
            {
                var message = $"Exception caught at '{nameof(OnInteractableDropdownValueChanged)}'. Exception: {exception}";

                _relationListEntry.Manager.OnVatalExceptionCaught(message);
            }
        }

        public void OnParameterDropdownValueChanged(int index)
        {
            try
            {
                var parameter = _selectedInteractable.interactableContent.parameters
                    .Where(data => data.GetConfigurable())
                    .ElementAt(index);
                UpdateSelectedParameter(parameter);
                InitializeSpeedOrDurationAndDelayDefaultValue();
                InitializeValueInputFieldConfiguration();
                InitializeValueInputFieldDefaultValue();
                InitializeOptionalProgressDropdownOptions();

                // After UpdateSelectedParameter this is always 0, so the progress dropdown returns
                // to its first option.
                var progressTypeIndex = _actionData.progressType;
                _dropdownProgressType.SetValueWithoutNotify(progressTypeIndex);

                var behaviourIndex = CreateInputUtility.GetBehaviourDropdownIndexFromBool(_actionData.updatesDefaultBehaviour);
                _behaviourDropdown.SetValueWithoutNotify(behaviourIndex);
                
                DataChanged?.Invoke(this);
            }
            catch (Exception exception)
            {
                var message = $"Exception caught at '{nameof(OnParameterDropdownValueChanged)}'. Exception: {exception}";

                _relationListEntry.Manager.OnVatalExceptionCaught(message);
            }
        }

        public void OnProgressTypeChange(int index)
        {
            try
            {
                // Shows the stored value of the mode being switched to. Duration and speed are
                // kept separately, so switching back and forth does not lose either value.
                switch ((ParameterProgressType)index)
                {
                    case ParameterProgressType.ENDING_VALUE_WITH_DURATION:
                        var durationText = _actionData.duration.ToString(CultureInfo.InvariantCulture);
                        _inputDurationOrSpeedValue.SetTextWithoutNotify(durationText);
                        
                        LocalizationUtility.SetLocalizedString(_endValueLabelText, _endValueLabel);
                        break;
                    case ParameterProgressType.ENDING_VALUE_WITH_SPEED:
                        var speedText = _actionData.speed.ToString(CultureInfo.InvariantCulture);
                        _inputDurationOrSpeedValue.SetTextWithoutNotify(speedText);

                        LocalizationUtility.SetLocalizedString(_endValueLabelText, _endValueLabel);
                        break;
                    case ParameterProgressType.INCREASING_VALUE_WITH_SPEED:
                        var increaseSpeedText = _actionData.speed.ToString(CultureInfo.InvariantCulture);
                        _inputDurationOrSpeedValue.SetTextWithoutNotify(increaseSpeedText);

                        LocalizationUtility.SetLocalizedString(_endValueLabelText, _maxIncreaseLabel);
                        break;
                    case ParameterProgressType.DECREASING_VALUE_WITH_SPEED:
                        var decreaseSpeedText = _actionData.speed.ToString(CultureInfo.InvariantCulture);
                        _inputDurationOrSpeedValue.SetTextWithoutNotify(decreaseSpeedText);

                        LocalizationUtility.SetLocalizedString(_endValueLabelText, _maxDecreaseLabel);
                        break;
                }

                // Stored after the labels are updated. An index with no matching enum case still
                // gets stored, with the text left unchanged.
                _actionData.progressType = index;
                
                DataChanged?.Invoke(this);
            }
            catch (Exception exception)
            {
                var message = $"Exception caught at '{nameof(OnProgressTypeChange)}'. Exception: {exception}";

                _relationListEntry.Manager.OnVatalExceptionCaught(message);
            }
        }

        public void OnSpeedOrDurationValueChanged(string text)
        {
            try
            {
                var inputValue = ParameterUtility.ParseDecimalText(text);
                // Clamps negative input to 0 and rewrites the field. For example, "-3" becomes 0
                // and the field shows "0".
                EnsurePositiveInputValue(_inputDurationOrSpeedValue, ref inputValue);

                var progress = (ParameterProgressType)_actionData.progressType;
                
                switch (progress)
                {
                    // Only the duration mode writes duration. Every speed-based mode writes the
                    // shared speed value.
                    case ParameterProgressType.ENDING_VALUE_WITH_DURATION:
                        _actionData.duration = (float)inputValue;
                        break;
                    case ParameterProgressType.ENDING_VALUE_WITH_SPEED:
                        _actionData.speed = (float)inputValue;
                        break;
                    case ParameterProgressType.INCREASING_VALUE_WITH_SPEED:
                        _actionData.speed = (float)inputValue;
                        break;
                    case ParameterProgressType.DECREASING_VALUE_WITH_SPEED:
                        _actionData.speed = (float)inputValue;
                        break;
                }
                
                DataChanged?.Invoke(this);
            }
            catch (Exception exception)
            {
                var message = $"Exception caught at '{nameof(OnSpeedOrDurationValueChanged)}'. Exception: {exception}";

                _relationListEntry.Manager.OnVatalExceptionCaught(message);
            }
        }

        public void OnDelayValueChanged(string text)
        {
            try
            {
                var inputValue = ParameterUtility.ParseDecimalText(text);
                EnsurePositiveInputValue(_inputDelayValue, ref inputValue);
                _actionData.delay = (float)inputValue;
                
                DataChanged?.Invoke(this);
            }
            catch (Exception exception)
            {
                var message = $"Exception caught at '{nameof(OnDelayValueChanged)}'. Exception: {exception}";

                _relationListEntry.Manager.OnVatalExceptionCaught(message);
            }
        }

        public void OnEndValueChanged(string text)
        {
            try
            {
                var dataType = _selectedParameter.GetParameterDataType();
                
                switch (dataType)
                {
                    case ParameterDataType.FLOAT:
                        if (_selectedParameter.UsesWildcardConfiguration()) // Do not parse as decimal to avoid reaching max value.
                        {
                            // This parses a float instead of a decimal.
                            var parsedValue = ParameterUtility.ParseFloatText(text); 
                            _actionData.newEndValue = new JValue(parsedValue);
                        }
                        else
                        {
                            var parsedValue = ParameterUtility.ParseDecimalText(text);
                            _actionData.newEndValue = new JValue(parsedValue);
                        }

                        break;
                    case ParameterDataType.INT:
                        // Integer input is widened to float, so INT end values are stored as
                        // floating-point JValues.
                        float floatValue = ParameterUtility.ParseIntText(text);
                        _actionData.newEndValue = new JValue(floatValue);
                        break;
                    case ParameterDataType.BOOLEAN:
                        // The parameter decides which strings count as true or false.
                        var boolValue = _selectedParameter.GetBooleanRepresentationOfString(text);
                        _actionData.newEndValue = new JValue(boolValue);
                        break;
                    case ParameterDataType.STRING:
                        _actionData.newEndValue = new JValue(text);
                        break;
                }
                
                DataChanged?.Invoke(this);
            }
            catch (Exception exception)
            {
                var message = $"Exception caught at '{nameof(OnEndValueChanged)}'. Exception: {exception}";

                _relationListEntry.Manager.OnVatalExceptionCaught(message);
            }
        }

        public void OnBehaviourDropdownValueChanged(int index)
        {
            try
            {
                // Converts the index with the inverse of GetBehaviourDropdownIndexFromBool, which
                // is used when filling the dropdown.
                var updatesDefaultBehaviour = CreateInputUtility.GetUpdatesDefaultBehaviourFromDropdownIndex(index);
                _actionData.updatesDefaultBehaviour = updatesDefaultBehaviour;
                DataChanged?.Invoke(this);
            }
            catch (Exception exception)
            {
                var message = $"Exception caught at '{nameof(OnBehaviourDropdownValueChanged)}'. Exception: {exception}";

                _relationListEntry.Manager.OnVatalExceptionCaught(message);
            }
        }

        private void UpdateSelectedInteractable(InteractableData data)
        {
            _selectedInteractable = data;
            // Writes only the interactable's title and identifier into the action. Parameter
            // fields stay untouched until UpdateSelectedParameter runs.
            SetDefaultActionDataValues(data);
        }

        private void UpdateSelectedParameter(ParameterData defaultData)
        {
            _selectedParameter = defaultData;
            // Resets every timing field as well as the parameter title and end value, so any
            // earlier user edits to them are discarded.
            SetDefaultActionDataValues(defaultData);
        }

        private void SetDefaultActionDataValues(InteractableData data)
        {
            _actionData.interactableTitle = data.interactableContent.title;
            _actionData.interactableIdentifier = data.interactableIdentifier;
        }

        private void SetDefaultActionDataValues(ParameterData defaultData)
        {
            _actionData.parameterTitle = defaultData.title;
            // Progress type 0 is the first dropdown option, and speed 1 is the starting speed
            // shown once a speed mode is chosen.
            _actionData.progressType = 0;
            _actionData.duration = 0;
            _actionData.delay = 0;
            _actionData.speed = 1;
            _actionData.updatesDefaultBehaviour = true;

            var parameterDataType = defaultData.GetParameterDataType();
            var defaultJValue = defaultData.GetDefaultJValue(parameterDataType);
            _actionData.newEndValue = defaultJValue;
            // The fallback duration depends only on the data type.
            _actionData.fallbackDuration = ParameterUtility.GetDefaultFallbackDuration(parameterDataType);
        }

        private void OnMediaButtonPressed()
        {
            // Subscribed in OnEnable, so it fires only while the entry is enabled.
            _relationListEntry.Manager.MediaBrowser.Open();
        }

        private void EnsurePositiveInputValue(TMP_InputField input, ref decimal delay)
        {
            // Zero is accepted, and only values below zero are replaced.
            if (delay >= 0)
                return;

            delay = 0;
            input.SetTextWithoutNotify("0");
        }

        public void OnMediaBrowserExited()
        {
            // Entries that are not active and enabled ignore the call and leave the end-value
            // field unchanged.
            if (!isActiveAndEnabled)
                return;

            _inputEndValue.OnMediaBrowserExited();
        }
    }
}
