using System.Linq;
using Echo.Create.UI;
using Echo.Scenario;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Echo.Tests
{
    public class InteractablePageTests : CreateEditorTestBase
    {
        private static CreateInteractableInformationPage BuildPage(ScenarioEditorUIManager editor, out TMP_Dropdown parameters, out TMP_Dropdown progressTypes)
        {
            GameObject pageObject = UI<RectTransform>(editor.gameObject, "Interactable Page").gameObject;
            pageObject.SetActive(false);
            var page = pageObject.AddComponent<CreateInteractableInformationPage>();
            parameters = UI<TMP_Dropdown>(pageObject, "Parameters");
            progressTypes = UI<TMP_Dropdown>(pageObject, "Progress Types");
            progressTypes.AddOptions(new System.Collections.Generic.List<string> { "Duration", "Speed", "Increase", "Decrease" });
            Set(page, "_interactableName", UI<TextMeshProUGUI>(pageObject, "Name"));
            Set(page, "_interactableImage", UI<Image>(pageObject, "Image"));
            Set(page, "_inputDefaultValue", UI<TMP_InputField>(pageObject, "Default"));
            Set(page, "_inputStartValue", DynamicField(pageObject, "Start"));
            Set(page, "_inputEndValue", DynamicField(pageObject, "End"));
            var duration = UI<TMP_InputField>(pageObject, "Duration");
            duration.placeholder = UI<TextMeshProUGUI>(duration.gameObject, "Placeholder");
            Set(page, "_inputDurationOrSpeedValue", duration);
            Set(page, "_inputDelayValue", UI<TMP_InputField>(pageObject, "Delay"));
            Set(page, "_relationEditorToggle", UI<Toggle>(pageObject, "Relations"));
            Set(page, "_parameterDropdown", parameters);
            Set(page, "_dropdownProgressType", progressTypes);
            Set(page, "_manager", editor);
            pageObject.SetActive(true);
            return page;
        }

        [Fact]
        public void TheParameterPanelWritesTheChosenParametersValuesAndProgressToTheScenario()
        {
            StartCreateWithOrganisationData();
            ScenarioEditorUIManager editor = BuildEditor(SIMULATION);
            CreateInteractableInformationPage page = BuildPage(editor, out TMP_Dropdown parameters, out TMP_Dropdown progressTypes);
            editor.NodeEditor.SetSelectedNode(editor.NodeEditor.GetNode(MONITOR));

            page.Initialize();
            Assert.Equal(new[] { "Power", "Heart rate" }, parameters.options.Select(option => option.text).ToArray());

            parameters.value = 1;
            page.UpdateEndValue("120");
            page.UpdateDelayValue("5");
            progressTypes.value = (int)ParameterProgressType.ENDING_VALUE_WITH_SPEED;

            ScenarioBuildResult result = editor.NodeEditor.builder.Build();
            JObject heartRate = result.scenarioData.scenarioContent.interactables.Single().interactableContent.parameters.Single(p => p.title == "Heart rate").fields;
            Assert.Equal((120f, 5f), (heartRate["endValue"].Value<float>(), heartRate["delay"].Value<float>()));
            ParameterCreationData layout = result.creationData.scenarioContent.interactables.Single().interactableContent.parameters.Single(p => p.title == "Heart rate");
            Assert.Equal((int)ParameterProgressType.ENDING_VALUE_WITH_SPEED, layout.progressType);
        }
    }
}
