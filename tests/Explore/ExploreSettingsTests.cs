using System.Linq;
using Echo.Scenario;
using Echo.Shared.Api;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using Xunit;
using static Echo.Tests.ExploreTestKit;

namespace Echo.Tests
{
    /// <summary>
    /// The Explore settings page (VR variant, as Explore starts without -desktop) on the running Explore app.
    /// </summary>
    public class ExploreSettingsTests : BackendTestBase
    {
        private readonly GameObject _page;
        private readonly VRMainMenuSettings _settings;
        private readonly BNG.LocomotionManager _locomotion;

        public ExploreSettingsTests()
        {
            StartExplore();

            _page = new GameObject("[Settings]");
            _page.SetActive(false);
            _settings = _page.AddComponent<VRMainMenuSettings>();
            _locomotion = Child<BNG.LocomotionManager>("Locomotion");
            Set(_settings, "locomotionManager", _locomotion);
            foreach (string field in new[] { "antiAliasingDropdown", "deviceDropdown", "movementDropdown" })
            {
                Set(_settings, field, Child<TMP_Dropdown>(field, _page));
            }

            Get<TMP_Dropdown>(_settings, "antiAliasingDropdown").AddOptions(new System.Collections.Generic.List<string> { "Off", "2x", "4x", "8x" });
            Get<TMP_Dropdown>(_settings, "movementDropdown").AddOptions(new System.Collections.Generic.List<string> { "Teleport", "Smooth" });
            Set(_settings, "microphoneTestBar", Child<Image>("Level", _page));
            Set(_settings, "microphoneSensitivitySlider", Child<Slider>("Sensitivity", _page));
            foreach (string field in new[] { "organisationToggle", "userToggle", "graphicsToggle", "licenseToggle", "aiToggle" })
            {
                Set(_settings, field, Child<Toggle>(field, _page));
            }
        }

        private void Open()
        {
            _page.SetActive(true);
            EngineLoop.Run(2);
        }

        [Fact]
        public void AntiAliasingAndMovementFollowTheSavedSettingsAndTheDropdowns()
        {
            PlayerPrefs.SetInt("MSAA_Level", 4);
            _locomotion.ChangeLocomotion(BNG.LocomotionType.SmoothLocomotion, false);
            Open();
            var urp = (UniversalRenderPipelineAsset)GraphicsSettings.currentRenderPipeline;
            Assert.Equal(4, urp.msaaSampleCount);
            Assert.Equal(2, Get<TMP_Dropdown>(_settings, "antiAliasingDropdown").value);
            Assert.Equal(1, Get<TMP_Dropdown>(_settings, "movementDropdown").value);

            Get<TMP_Dropdown>(_settings, "antiAliasingDropdown").value = 3;
            Assert.Equal(8, urp.msaaSampleCount);
            Assert.Equal(8, PlayerPrefs.GetInt("MSAA_Level"));

            _settings.SetMovementFromDropdown(0);
            Assert.Equal(BNG.LocomotionType.Teleport, _locomotion.SelectedLocomotion);
        }

        [Fact]
        public void MicrophoneDeviceAndSensitivityAreAppliedAndKept()
        {
            Open();
            var recorder = EchoExplore.voice.LocalRecorder;
            Assert.Equal(new[] { "Default Microphone" }, Get<TMP_Dropdown>(_settings, "deviceDropdown").options.Select(o => o.text));
            Assert.Equal("Default Microphone", PlayerPrefs.GetString(MainMenuSettings.SELECTED_DEVICE_PLAYER_PREF_KEY));
            Assert.Equal("Default Microphone", Utilities.Audio.RecordingManager.DefaultRecordingDevice);

            Get<Slider>(_settings, "microphoneSensitivitySlider").value = 0.3f;
            Assert.Equal(0.3f, recorder.VoiceDetectionThreshold);
        }

        [Fact]
        public void TheChosenMicrophoneIsTheRecorders()
        {
            Open();

            var devices = Get<TMP_Dropdown>(_settings, "deviceDropdown");
            Assert.Equal(devices.options[devices.value].text, EchoExplore.voice.LocalRecorder.MicrophoneDevice.Name);
        }

        [Fact]
        public void ClearingCachesRemovesTheChosenOnes()
        {
            SignIn(EchoExplore.authentication, ANNA_TOKEN);
            UserInOrganization user = EchoExplore.authentication.currentUser;
            DataRequestUpdate<ScenarioData>? update = null;
            EchoExplore.scenario.DownloadScenarios(user, ScenarioDownloadOptions.ForUser(user), u => update = u);
            Assert.True(WaitForBackend(() => update?.IsDone == true));
            EchoExplore.scenario.LoadAndSaveScenariosFromDownloadedJson(user);
            Assert.True(EchoExplore.caching.FileExists(user, "Scenario.cache"));
            PlayerPrefs.SetString("username", "anna");
            Open();

            _settings.SetCacheToggles();
            Assert.Equal(new[] { true, false, true, false, true }, new[] { "organisationToggle", "userToggle", "graphicsToggle", "licenseToggle", "aiToggle" }.Select(t => Get<Toggle>(_settings, t).isOn));
            Assert.True(Get<Toggle>(_settings, "licenseToggle").interactable);

            _settings.ClearCache();
            Assert.False(EchoExplore.caching.FileExists(user, "Scenario.cache"));
            Assert.Equal("anna", PlayerPrefs.GetString("username"));

            Get<Toggle>(_settings, "userToggle").isOn = true;
            _settings.ClearCache();
            Assert.False(PlayerPrefs.HasKey("username"));
        }
    }
}
