using Echo.Create.UI;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Xunit;

namespace Echo.Tests
{
    public class DynamicInputFieldTests : EngineTestBase
    {
        private static T Element<T>(GameObject parent, string name) where T : Component => CreateEditorTestBase.Element<T>(parent, name);

        private static CreateDynamicInputField BuildField(UnityEvent<string> valueChanged, out TMP_Dropdown dropdown)
        {
            var fieldObject = new GameObject("Value");
            fieldObject.SetActive(false);
            var field = fieldObject.AddComponent<CreateDynamicInputField>();
            var input = Element<TMP_InputField>(fieldObject, "Input");
            input.placeholder = Element<TextMeshProUGUI>(input.gameObject, "Placeholder");
            dropdown = Element<TMP_Dropdown>(fieldObject, "Dropdown");
            Set(field, "_entryTypeInputField", input);
            Set(field, "_entryTypeDropdown", dropdown);
            var wildcardToggle = Element<Toggle>(fieldObject, "Wildcard");
            wildcardToggle.onValueChanged.AddListener(field.OnWildcardInputToggled);
            Set(field, "_wildcardToggle", wildcardToggle);
            Set(field, "_wildcardToggleIcon", Element<Image>(fieldObject, "Wildcard Icon").gameObject);
            Set(field, "_mediaBrowserButton", Element<Button>(fieldObject, "Media"));
            Set(field, "_valueChanged", valueChanged);
            fieldObject.SetActive(true);
            return field;
        }

        [Fact]
        public void EnumAndKeyValueParametersAreChosenFromDropdownsThatReportTheActualValue()
        {
            var valueChanged = new UnityEvent<string>();
            string reported = null;
            valueChanged.AddListener(value => reported = value);
            CreateDynamicInputField field = BuildField(valueChanged, out TMP_Dropdown dropdown);

            var alarm = new ParameterData { title = "Alarm", fields = JObject.Parse(@"{ ""configurable"": true, ""mediaUsage"": 0, ""dataType"": 3, ""enumvalues"": [ ""Uit"", ""Aan"" ] }") };
            field.Initialize(alarm, ParameterDataType.STRING);
            Assert.True(dropdown.gameObject.activeSelf);
            field.SetText("Aan");
            Assert.Equal((1, "Aan"), (dropdown.value, reported));

            var speed = new ParameterData { title = "Speed", fields = JObject.Parse(@"{ ""configurable"": true, ""mediaUsage"": 0, ""dataType"": 0, ""keyvaluepairs"": { ""Low"": 1.5, ""High"": 9.0 } }") };
            field.Initialize(speed, ParameterDataType.FLOAT);
            Assert.Equal(new[] { "Low", "High" }, dropdown.options.ConvertAll(option => option.text).ToArray());
            field.SetText("9");
            Assert.Equal((1, "9"), (dropdown.value, reported));
            dropdown.value = 0;
            Assert.Equal("1.5", reported);
        }

        [Fact]
        public void AFloatWithWildcardsIsChosenOffOrOnOrTypedOnceTheToggleTurnsToTheNumber()
        {
            var valueChanged = new UnityEvent<string>();
            string reported = null;
            valueChanged.AddListener(value => reported = value);
            CreateDynamicInputField field = BuildField(valueChanged, out TMP_Dropdown dropdown);
            var rate = new ParameterData { title = "Rate", fields = JObject.Parse(@"{ ""configurable"": true, ""mediaUsage"": 0, ""dataType"": 0, ""defaultValue"": 10.0, ""wildcards"": { ""false-float"": 0.0, ""true-float"": 2.5 } }") };
            field.Initialize(rate, ParameterDataType.FLOAT);
            dropdown.value = 1;
            Assert.Equal("2.5", reported);

            field.GetComponentInChildren<Toggle>().isOn = true;
            var input = field.GetComponentInChildren<TMP_InputField>();
            Assert.False(dropdown.gameObject.activeSelf);
            input.text = string.Empty;
            input.SimulateTyping("42.5");
            Assert.Equal("42.5", reported);
        }
    }
}
