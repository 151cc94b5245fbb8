/*
 * Drives one condition row of a relation editor: the row picks an interactable, one of its
 * parameters, a comparison and a value, and keeps a ConditionContent in step with those picks. The
 * owning RelationListEntry supplies the interactable lists, takes removal requests and gives
 * access to the manager that receives caught exceptions and owns the media browser. Initialize
 * must run first because it is the only place the owner is stored; InitializeFromContent may then
 * overwrite the defaults with saved content. Each UI listener writes into _content and raises
 * ContentChanged, while the AND/OR toggles raise OperatorChanged with the chosen operator.
 */
using Echo.Scenario;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Echo.Create.UI
{
    public class RelationConditionListEntry : MonoBehaviour
    {
        [Header("Components")]
        [SerializeField] private TMP_Dropdown _interactableDropdown;
        [SerializeField] private TMP_Dropdown _parameterDropdown;
        [SerializeField] private TMP_Dropdown _comparisonDropdown;
        [SerializeField] private CreateDynamicInputField _valueInputField;

        [Header("Toggles")]
        [SerializeField] private Toggle _conditionalAndToggle;
        [SerializeField] private SetColorPresetToggle _conditionalAndLabelToggle;
        [SerializeField] private Toggle _conditionalOrToggle;
        [SerializeField] private SetColorPresetToggle _conditionalOrLabelToggle;

        // Local Fields
        private RelationListEntry _relationListEntry;
        private InteractableData _selectedInteractable;
        private ParameterData _selectedParameter;
        /// <summary>
        /// Working copy of the condition that every selection change writes into; Content hands it
        /// to the owner.
        /// </summary>
        private ConditionContent _content;

        public ConditionContent Content => _content;
        public event Action<RelationConditionListEntry> ContentChanged;
        public event Action<RelationConditionListEntry, ConditionalOperator> OperatorChanged;

        private void OnEnable()
        {
            _valueInputField.MediaBrowserButtonPressed += OnMediaButtonPressed;
        }

        private void OnDisable()
        {
            // Dropping all subscribers means listeners must subscribe again after the row is
            // re-enabled; the media button handler is paired with OnEnable so it is added once per
            // enable.
            ContentChanged = null;
            OperatorChanged = null;
            _valueInputField.MediaBrowserButtonPressed -= OnMediaButtonPressed;
        }

        public void RemoveCondition()
        {
            _relationListEntry.RemoveCondition(this);
        }

        public void Initialize(RelationListEntry entry)
        {
             _relationListEntry = entry;

            // The owner picks the starting interactable and its first parameter becomes the
            // starting parameter, so an interactable with an empty parameter list makes the
            // indexer throw, and nothing in this method catches it.
            var defaultInteractableData = _relationListEntry.GetDefaultInteractableForCondition();
            // The interactable must be stored before the parameter dropdown is refreshed, because
            // that refresh reads its parameter list.
            UpdateSelectedInteractable(defaultInteractableData);

            var parameter = defaultInteractableData.interactableContent.parameters[0];
            UpdateSelectedParameter(parameter);
            
            RefreshInteractableDropdownOptions(indexToSelect: 0);
            RefreshParameterDropdownOptions(indexToSelect: 0);
            // Configuration prepares the field for the parameter's type; the default-value step
            // then puts the default text in the field and the default JValue in _content.
            InitializeValueInputFieldConfiguration();
            InitializeValueInputFieldDefaultValue();
        }

        public void InitializeFromContent(ConditionContent content)
        {
            // Relies on _relationListEntry, which only Initialize assigns, so Initialize must have
            // run before this method.
            if (content.IsValid() == false)
            {
                Debug.LogError("Failed to initialize from content. Content is invalid.");
                return;
            }

            // The interactable is looked up by identifier and the parameter by title; each failure
            // logs and returns early, and because _content is only replaced at the end, an early
            // return leaves the defaults written by the update calls made so far.
            InteractableData[] availableInteractables = _relationListEntry.GetAvailableInteractables();
            int indexOfInteractable = Array.FindIndex(availableInteractables, data => data.interactableIdentifier == content.interactableIdentifier);

            if (indexOfInteractable == -1)
            {
                Debug.LogError($"Failed to initialize from content. Interactable with identifier {content.interactableIdentifier} not found. Do interactable and scenario data match?");
                return;
            }

            UpdateSelectedInteractable(availableInteractables[indexOfInteractable]);
            RefreshInteractableDropdownOptions(indexToSelect: indexOfInteractable);

            var parameters = _selectedInteractable.interactableContent.parameters;
            int indexOfParameter = parameters.FindIndex(data => data.title == content.parameterTitle);

            if (indexOfParameter == -1)
            {
                Debug.LogError($"Failed to initialize from content. Parameter {content.interactableTitle}.{content.parameterTitle} not found. Do interactable and scenario data match?");
                return;
            }

            UpdateSelectedParameter(parameters[indexOfParameter]);
            RefreshParameterDropdownOptions(indexToSelect: indexOfParameter);

            // The stored comparison string is matched against the operator name list to find the
            // dropdown index.
            int indexOfComparison = Array.FindIndex(ScenarioUtility.GetComparisonOperatorNames(), data => data == content.comparison);
            _comparisonDropdown.SetValueWithoutNotify(indexOfComparison);

            // Only the configuration step runs here; the default-value step is skipped because the
            // saved value is written to the field further down.
            InitializeValueInputFieldConfiguration();

            if (_selectedParameter.UsesWildcardConfiguration())
            {
                var parameterDataType = _selectedParameter.GetParameterDataType();
                bool isWildcard = CreateInputUtility.UsesWildcardValue(content, _selectedParameter, parameterDataType);
                // The toggle and the wildcard input get opposite states: a stored wildcard value
                // turns the wildcard input on and the toggle off, any other value does the
                // reverse.
                _valueInputField.SetWildcardToggleState(isOn: !isWildcard);
                _valueInputField.SetWildcardInput(isOn: isWildcard);
            }

            string fieldValue = CreateInputUtility.GetTextForFieldValue(content, _selectedParameter);
            _valueInputField.SetTextWithoutNotify(fieldValue);

            // Assigned last so the saved values replace the defaults that
            // UpdateSelectedInteractable and UpdateSelectedParameter wrote during the lookups.
            _content = content;
        }

        public void SetConditionalOperatorToggle(ConditionalOperator conditionalOperator)
        {
            // For AND, the AND toggle shows on and the OR toggle off, and each label toggle
            // mirrors its toggle; SetIsOnWithoutNotify changes the state without raising the
            // toggle's value-changed event.
            _conditionalAndToggle.SetIsOnWithoutNotify(conditionalOperator == ConditionalOperator.AND);
            _conditionalAndToggle.interactable = conditionalOperator != ConditionalOperator.NONE;
            _conditionalAndLabelToggle.Toggle(conditionalOperator == ConditionalOperator.AND);

            _conditionalOrToggle.SetIsOnWithoutNotify(conditionalOperator == ConditionalOperator.OR);
            _conditionalOrToggle.interactable = conditionalOperator != ConditionalOperator.OR; // Do not interact with toggle when active
            _conditionalOrLabelToggle.Toggle(conditionalOperator == ConditionalOperator.OR);
        }

        private void RefreshInteractableDropdownOptions(int indexToSelect)
        {
            // Options are rebuilt from the owner's current list in that list's order, so dropdown
            // index i stands for element i of GetAvailableInteractables.
            _interactableDropdown.ClearOptions();

            var options =
                _relationListEntry.GetAvailableInteractables()
                .Select(data => new TMP_Dropdown.OptionData(data.interactableContent.title))
                .ToList();

            _interactableDropdown.AddOptions(options);
            // SetValueWithoutNotify moves the selection without raising the dropdown's
            // value-changed event.
            _interactableDropdown.SetValueWithoutNotify(indexToSelect);
        }

        private void RefreshParameterDropdownOptions(int indexToSelect)
        {
            // Option order follows the selected interactable's parameter list, which
            // OnParameterDropdownValueChanged indexes directly with the dropdown index.
            _parameterDropdown.ClearOptions();

            var options =
                _selectedInteractable.interactableContent.parameters
                .Select(data => new TMP_Dropdown.OptionData(data.title))
                .ToList();

            _parameterDropdown.AddOptions(options);
            _parameterDropdown.SetValueWithoutNotify(indexToSelect);
        }

        private void InitializeValueInputFieldConfiguration()
        {
            var parameterDataType = _selectedParameter.GetParameterDataType();
            _valueInputField.Initialize(_selectedParameter, parameterDataType, DynamicInputFieldOptions.Configurable);

            // The parameter's "defaultValue" field, turned into text for its data type, becomes
            // the field's initial value.
            string defaultValueText = CreateInputUtility.GetTextForFieldValue(_selectedParameter, fieldName: "defaultValue", parameterDataType);
            _valueInputField.SetupInitialValue(defaultValueText);
        }

        private void InitializeValueInputFieldDefaultValue()
        {
            var parameterDataType = _selectedParameter.GetParameterDataType();
            string defaultValueAsText = CreateInputUtility.GetTextForFieldValue(_selectedParameter, fieldName: "defaultValue", parameterDataType);
            _valueInputField.SetTextWithoutNotify(defaultValueAsText);

            // Resetting the stored value as well keeps the content and the visible text on the
            // same default.
            _content.fieldValue = ParameterUtility.GetDefaultJValue(_selectedParameter, parameterDataType);
        }

        // Listeners ---------------------------------------------------------

        public void OnInteractableDropdownValueChanged(int index)
        {
            try
            {
                // Picking another interactable resets everything below it: first parameter,
                // comparison index 0 and the value field's default. Any exception, including an
                // index out of range or an empty parameter list, goes to the manager instead of
                // escaping the UI event.
                var interactableData = _relationListEntry.RelationalInteractableData[index];
                UpdateSelectedInteractable(interactableData);

                var parameter = interactableData.interactableContent.parameters[0];
                UpdateSelectedParameter(parameter);

                RefreshParameterDropdownOptions(indexToSelect: 0);
                _comparisonDropdown.SetValueWithoutNotify(0);

                InitializeValueInputFieldConfiguration();
                InitializeValueInputFieldDefaultValue();

                ContentChanged?.Invoke(this);
            }
            catch (Exception exception)
            {
                string message = $"Exception caught at 'OnInteractableDropdownValueChanged'. Exception: {exception}";
                _relationListEntry.Manager.OnVatalExceptionCaught(message);
            }
        }

        public void OnParameterDropdownValueChanged(int index)
        {
            try
            {
                // Changing the parameter keeps the interactable but resets the comparison dropdown
                // and the value to the new parameter's defaults.
                var parameterData = _selectedInteractable.interactableContent.parameters[index];
                UpdateSelectedParameter(parameterData);

                _comparisonDropdown.SetValueWithoutNotify(0);

                InitializeValueInputFieldConfiguration();
                InitializeValueInputFieldDefaultValue();

                ContentChanged?.Invoke(this);
            }
            catch (Exception exception)
            {
                string message = $"Exception caught at 'OnParameterDropdownValueChanged'. Exception: {exception}";
                _relationListEntry.Manager.OnVatalExceptionCaught(message);
            }
        }

        public void OnComparisonDropdownValueChanged(int index)
        {
            try
            {
                // The dropdown index selects an operator name, and that name string is what the
                // content stores.
                var comparison = ScenarioUtility.GetComparisonOperatorNames()[index];
                _content.comparison = comparison;

                ContentChanged?.Invoke(this);
            }
            catch (Exception exception)
            {
                string message = $"Exception caught at 'OnComparisonDropdownValueChanged'. Exception: {exception}";
                _relationListEntry.Manager.OnVatalExceptionCaught(message);
            }
        }

        public void OnConditionValueChanged(string text)
        {
            try
            {
                var parameterDataType = _selectedParameter.GetParameterDataType();

                // A FLOAT with wildcard configuration is stored as float, any other FLOAT as
                // decimal; INT is widened to long, so the text "42" is stored as a long JValue 42.
                // A type not listed leaves fieldValue unchanged yet still raises ContentChanged.
                switch (parameterDataType)
                {
                    case ParameterDataType.FLOAT:
                        if (_selectedParameter.UsesWildcardConfiguration())
                        {
                            float value = ParameterUtility.ParseFloatText(text);
                            _content.fieldValue = new JValue(value);
                        }
                        else
                        {
                            decimal value = ParameterUtility.ParseDecimalText(text);
                            _content.fieldValue = new JValue(value);
                        }
                        break;
                    case ParameterDataType.INT:
                        int integerValue = ParameterUtility.ParseIntText(text);
                        _content.fieldValue = new JValue((long)integerValue);
                        break;
                    case ParameterDataType.BOOLEAN:
                        bool booleanValue = _selectedParameter.GetBooleanRepresentationOfString(text);
                        _content.fieldValue = new JValue(booleanValue);
                        break;
                    case ParameterDataType.STRING:
                        _content.fieldValue = new JValue(text);
                        break;
                }

                ContentChanged?.Invoke(this);
            }
            catch (Exception exception)
            {
                string message = $"Exception caught at 'OnConditionValueChanged'. Exception: {exception}";
                _relationListEntry.Manager.OnVatalExceptionCaught(message);
            }
        }

        public void OnConditionalAndToggled(bool selected)
        {
            // Toggles report both turning on and turning off; a deselection is ignored, so
            // OperatorChanged fires only for the toggle that was switched on.
            if (!selected)
            {
                return;
            }

            try
            {
                OperatorChanged?.Invoke(this, ConditionalOperator.AND);
            }
            catch (Exception exception)
            {
                string message = $"Exception caught at 'OnConditionalAndToggled'. Exception: {exception}";
                _relationListEntry.Manager.OnVatalExceptionCaught(message);
            }
        }

        public void OnConditionalOrToggled(bool selected)
        {
            if (!selected)
            {
                return;
            }

            try
            {
                OperatorChanged?.Invoke(this, ConditionalOperator.OR);
            }
            catch (Exception exception)
            {
                string message = $"Exception caught at 'OnConditionalOrToggled'. Exception: {exception}";
                _relationListEntry.Manager.OnVatalExceptionCaught(message);
            }
        }

        private void UpdateSelectedInteractable(InteractableData data)
        {
            // Writes the interactable's title and identifier into _content; the parameter fields
            // are left for UpdateSelectedParameter.
            _selectedInteractable = data;
            SetDefaultContentValues(data);
        }
        private void UpdateSelectedParameter(ParameterData data)
        {
            // Besides the title, this resets the comparison to EQUALS and the value to the
            // parameter's default, so any earlier value is lost.
            _selectedParameter = data;
            SetDefaultContentValues(data);
        }

        /// <summary>
        /// Two overloads split the content fields: this one covers the interactable part, the other
        /// covers parameter, comparison and value.
        /// </summary>
        private void SetDefaultContentValues(InteractableData data)
        {
            _content.interactableTitle = data.interactableContent.title;
            _content.interactableIdentifier = data.interactableIdentifier;
        }

        private void SetDefaultContentValues(ParameterData data)
        {
            _content.parameterTitle = data.title;
            _content.comparison = ScenarioUtility.ToComparisonString(ComparisonOperator.EQUALS);

            var dataType = data.GetParameterDataType();
            _content.fieldValue = ParameterUtility.GetDefaultJValue(data, dataType);
        }

        private void OnMediaButtonPressed()
        {
            // The media browser belongs to the manager reached through the owner, not to this row.
            _relationListEntry.Manager.MediaBrowser.Open();
        }

        public void SetDefaultConditionalOperatorToggleValue()
        {
            // Default state: AND shown on and not clickable, OR shown off and clickable.
            _conditionalAndToggle.SetIsOnWithoutNotify(true);
            _conditionalAndToggle.interactable = false;
            _conditionalAndLabelToggle.Toggle(true);

            _conditionalOrToggle.SetIsOnWithoutNotify(false);
            _conditionalOrToggle.interactable = true;
            _conditionalOrLabelToggle.Toggle(false);
        }

        public void OnMediaBrowserExited()
        {
            // An inactive or disabled row ignores the exit; only an active row passes it on to its
            // value field.
            if (isActiveAndEnabled == false)
            {
                return;
            }

            _valueInputField.OnMediaBrowserExited();
        }
    }
}
