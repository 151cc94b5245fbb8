using Echo.Create.UI;
using Echo.Example;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Echo.Scenario.ParameterUtility;

namespace Echo.Tests
{
    public class CreateUITests : BackendTestBase
    {
        [Fact]
        public void LoadingTheContentDownloadsTheOrganisationAndReportsSuccess()
        {
            Start(AppRoots.BuildCreate());
            SignIn(EchoCreate.authentication, ANNA_TOKEN);
            var menu = new GameObject("Create Menu").AddComponent<CreateMenuManager>();
            menu.defaultPopup = CreateEditorTestBase.BuildPopup(menu.gameObject);
            GameObject page = new GameObject("Content Loading");
            page.SetActive(false);
            page.transform.SetParent(menu.transform);
            var loading = page.AddComponent<CreateContentUIManager>();
            var progress = new GameObject("Progress").AddComponent<Image>();
            Set(loading, "_contentLoadStatusText", page.AddComponent<TextMeshProUGUI>());
            Set(loading, "_contentLoadStatusBarText", new GameObject("Status").AddComponent<TextMeshProUGUI>());
            Set(loading, "_contentLoadStatusBarProgress", progress);
            page.SetActive(true);
            bool loaded = false;
            loading.onContentLoadSuccess.AddListener(() => loaded = true);

            loading.LoadContent();

            Assert.True(EngineLoop.RunUntil(() => loaded, 3000));
            Assert.Equal(1f, progress.fillAmount);
            Assert.NotEmpty(EchoCreate.scenarios.GetLoadedScenarioCreationData());
        }

        [Fact]
        public void ParameterValuesConvertToTheirWildcardAndKeyValueTexts()
        {
            var flow = new ParameterData { title = "Flow", fields = JObject.Parse(@"{ ""wildcards"": { ""false-float"": 0.0, ""true-float"": 100.0 } }") };
            Assert.Equal(ON_TEXT, flow.ConvertActualValueToWildcardText(ParameterDataType.FLOAT, "100"));
            Assert.Equal("0", flow.ConvertWildCardTextToActualValue(ParameterDataType.FLOAT, OFF_TEXT));

            var speed = new ParameterData { title = "Speed", fields = JObject.Parse(@"{ ""keyvaluepairs"": { ""Low"": 1.5, ""High"": ""max"" } }") };
            Assert.Equal("Low", speed.ConvertActualValueToKeyValuePairText("1.5"));
            Assert.Equal("max", speed.ConvertKeyValuePairTextToActualValue("High"));
            Assert.Equal(MISSING_DATA_TEXT, speed.ConvertKeyValuePairTextToActualValue("Medium"));

            InputFieldConfiguration floats = ParameterDataType.FLOAT.GetInputFieldConfiguration();
            Assert.True(floats.IsCustom);
            string text = "1";
            int position = 1;
            Assert.Equal('e', floats.customValidator.Validate(ref text, ref position, 'e'));
            Assert.Equal('\0', floats.customValidator.Validate(ref text, ref position, 'x'));
            Assert.False(ParameterDataType.INT.GetInputFieldConfiguration().IsCustom);
        }

        [Fact]
        public void TheEnvironmentPreviewShowsTheSelectedModelsSkyAndRestoresIt()
        {
            var preview = new GameObject("Environment Preview").AddComponent<EnvironmentPreviewManager>();
            var material = new Material(Shader.Find("Skybox/Cubemap"));
            var lobby = new Cubemap();
            var ward = new Cubemap();
            Set(preview, "_environmentMaterial", material);
            System.Type preset = typeof(EnvironmentPreviewManager).GetNestedType("EnvironmentPreset", System.Reflection.BindingFlags.NonPublic);
            var presets = System.Array.CreateInstance(preset, 2);
            object defaultPreset = System.Activator.CreateInstance(preset), wardPreset = System.Activator.CreateInstance(preset);
            preset.GetField("cubeMap").SetValue(defaultPreset, lobby);
            preset.GetField("modelId").SetValue(wardPreset, "hospital_ward");
            preset.GetField("cubeMap").SetValue(wardPreset, ward);
            preset.GetField("rotation").SetValue(wardPreset, 90);
            presets.SetValue(defaultPreset, 0);
            presets.SetValue(wardPreset, 1);
            Set(preview, "_environmentPresets", presets);

            preview.SelectEnvironment("hospital_ward");
            Assert.Same(ward, material.GetTexture("_Tex"));
            Assert.Equal(90f, material.GetFloat("_Rotation"));

            preview.ShowDefaultEnvironment();
            Assert.Same(lobby, material.GetTexture("_Tex"));
            preview.RestoreSelectedEnvironment();
            Assert.Same(ward, material.GetTexture("_Tex"));
        }
    }
}
