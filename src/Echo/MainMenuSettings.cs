/*
 * Persists and applies user settings from the main menu: the URP MSAA level, the chosen
 * microphone, microphone sensitivity and selective cache clearing. Awake fetches the voice chat
 * and authentication systems. Start, which runs after Awake, reads the local recorder and voice
 * interactor from the voice chat system and fills the controls, so members that touch _recorder or
 * _voiceInteractor rely on Start having run. Saved values are written to the controls with
 * SetValueWithoutNotify so that loading them does not re-run the change handlers. User edits go
 * through those handlers, which apply the value and store it in PlayerPrefs.
 */
using Echo.Audio;
using Echo.Networking;
using Echo.VoiceChat;
using Photon.Voice.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using OpenUtility.Data.Addressable;
using UnityEngine.UI;
using Utilities.Audio;

namespace Echo
{
    /// <summary>
    /// Contains code for storing and using settings, such as most recently selected microphone. These settings persist between sessions.
    /// </summary>
    public abstract class MainMenuSettings : MonoBehaviour
    {
        [Header("Graphics Settings")]
        [SerializeField] private TMP_Dropdown antiAliasingDropdown;
        /// <summary>
        /// PlayerPrefs key holding the MSAA sample count itself (1, 2, 4 or 8), not the dropdown
        /// index.
        /// </summary>
        const string MSAA_PREF_KEY = "MSAA_Level";

        [Header("Microphone Settings")]
        [SerializeField] private TMP_Dropdown deviceDropdown;
        [SerializeField] private Image microphoneTestBar;
        [SerializeField] private Slider microphoneSensitivitySlider;

        [Header("Cache Settings")]
        [SerializeField] private Toggle organisationToggle;
        [SerializeField] private Toggle userToggle;
        [SerializeField] private Toggle graphicsToggle;
        [SerializeField] private Toggle licenseToggle;
        [SerializeField] private Toggle aiToggle;

        private VoiceChatSystem _voiceChatSystem;

        private Recorder _recorder;
        private VoiceInteractor _voiceInteractor;
        private AuthenticationSystem _authentication;

        /// <summary>
        /// Public so other code can read the saved microphone name under the same PlayerPrefs key.
        /// </summary>
        public const string SELECTED_DEVICE_PLAYER_PREF_KEY = "SelectedAudioDevice";

        protected virtual void Awake()
        {
            _voiceChatSystem = EchoApp.GetSharedSystem<VoiceChatSystem>(false);
            _authentication = EchoApp.GetSharedSystem<AuthenticationSystem>(false);
        }

        protected virtual void Start()
        {
            LoadMSAASetting();
            antiAliasingDropdown.onValueChanged.AddListener(SetMSAAFromDropdown);

            _recorder = _voiceChatSystem.LocalRecorder;
            _voiceInteractor = _voiceChatSystem.LocalVoiceInteractor;

            RefreshDropdownValues();
            SetCurrentDropdownValue();
            SetCurrentMicrophoneSensitivity();
        }

        protected virtual void OnEnable()
        {
            deviceDropdown.onValueChanged.AddListener(OnDeviceChanged);
            microphoneSensitivitySlider.onValueChanged.AddListener(OnMicrophoneSensitivityChanged);
        }

        private void Update() {
            // Shows the recorder's current peak amplitude as the test bar's fill, refreshed every
            // frame.
            microphoneTestBar.fillAmount = _recorder.LevelMeter.CurrentPeakAmp;
        }

        private void LoadMSAASetting()
        {
            // The cast yields null when the active pipeline is not URP or none is set, and then
            // nothing is applied or shown.
            UniversalRenderPipelineAsset urpAsset = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;

            if (urpAsset != null)
            {
                // Falls back to 1 sample, meaning no multisampling, when nothing was saved.
                int savedMSAA = PlayerPrefs.GetInt(MSAA_PREF_KEY, 1); // Default: 1

                urpAsset.msaaSampleCount = savedMSAA;

                // Maps the sample count to the dropdown order 1x, 2x, 4x, 8x. For example, a saved
                // 4 selects index 2, and any other stored number shows the first option.
                int dropdownIndex = savedMSAA switch
                {
                    1 => 0,
                    2 => 1,
                    4 => 2,
                    8 => 3,
                    _ => 0
                };

                antiAliasingDropdown.SetValueWithoutNotify(dropdownIndex);

                Debug.Log($"Loaded MSAA Level: {savedMSAA}x");
            }
            else
            {
                Debug.LogWarning("URP Asset not found!");
            }
        }

        public void SetMSAAFromDropdown(int index)
        {
            UniversalRenderPipelineAsset urpAsset = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;

            if (urpAsset != null)
            {
                // Inverse of the mapping in LoadMSAASetting: index 3 gives 8 samples, and an index
                // outside 0 to 3 gives 1.
                int msaaLevel = index switch
                {
                    0 => 1,
                    1 => 2,
                    2 => 4,
                    3 => 8,
                    _ => 1
                };

                urpAsset.msaaSampleCount = msaaLevel;

                PlayerPrefs.SetInt(MSAA_PREF_KEY, msaaLevel);
                // Save writes the prefs to disk straight away rather than leaving them for the
                // application to flush later.
                PlayerPrefs.Save();

                Debug.Log($"MSAA Level set to {msaaLevel}x");
            }
            else
            {
                Debug.LogWarning("URP Asset not found!");
            }
        }

        private void RefreshDropdownValues()
        {
            // The options are rebuilt from the current device list each time, so their order
            // follows the order that list reports.
            string[] deviceOptionNames = global::Utilities.Audio.Microphone.devices;

            // Update the dropdown options
            deviceDropdown.ClearOptions();
            deviceDropdown.AddOptions(new System.Collections.Generic.List<string>(deviceOptionNames));
        }

        private void SetCurrentDropdownValue()
        {
            string selectedDevice;

            // With no saved device, the first listed microphone is chosen and applied through
            // SetNewDevice, which also stores it, so later runs take the saved branch.
            if (!PlayerPrefUtility.TryGetString(SELECTED_DEVICE_PLAYER_PREF_KEY, out string savedInputDevice))
            {
                string[] devices = global::Utilities.Audio.Microphone.devices;

                if (devices.Length == 0)
                {
                    Debug.LogWarning("No microphone devices found.");
                    return;
                }

                selectedDevice = devices[0];
                SetNewDevice(selectedDevice);
            }
            else
            {
                selectedDevice = savedInputDevice;
            }

            // Matches on exact option text, so a saved device that is no longer listed gives -1.
            int optionIndex = deviceDropdown.options.FindIndex(option => option.text == selectedDevice);

            if (optionIndex == -1)
            {
                Debug.LogWarning($"Failed to find device {selectedDevice} in dropdown options. Using default.");
                optionIndex = 0;
                // Falls back to the first option and applies it through OnDeviceChanged, which
                // also overwrites the saved name. The Count check skips this step when the
                // dropdown is empty, where reading options[0] would throw.
                deviceDropdown.SetValueWithoutNotify(optionIndex); // Set dropdown value to default and apply it
                if (deviceDropdown.options.Count > 0) OnDeviceChanged(optionIndex);
            }
            else
            {
                deviceDropdown.SetValueWithoutNotify(optionIndex);
            }
        }

        private void SetCurrentMicrophoneSensitivity()
        {
            // The slider starts from the recorder's current detection threshold, not from a stored
            // preference.
            float sensitivity = _recorder.VoiceDetectionThreshold;
            microphoneSensitivitySlider.SetValueWithoutNotify(sensitivity);
        }

        private void OnMicrophoneSensitivityChanged(float value)
        {
            _voiceInteractor.SetMicrophoneSensitivity(value);
        }

        private void OnDeviceChanged(int optionIndex)
        {
            string deviceName = deviceDropdown.options[optionIndex].text;
            SetNewDevice(deviceName);
        }

        /// <summary>
        /// Applies the device to the voice interactor, makes it the recording manager's default and
        /// stores it under the selected-device key.
        /// </summary>
        private void SetNewDevice(string deviceName)
        {
            _voiceInteractor.SetAudioDevice(deviceName);
            RecordingManager.DefaultRecordingDevice = deviceName;
            PlayerPrefs.SetString(SELECTED_DEVICE_PLAYER_PREF_KEY, deviceName);
        }

        /// <summary>
        /// Presets the cache choices with organisation, graphics and AI on, and user and license
        /// off. The license toggle can only be changed while a user is authenticated.
        /// </summary>
        public void SetCacheToggles()
        {
            organisationToggle.isOn = true;
            userToggle.isOn = false;
            graphicsToggle.isOn = true;
            licenseToggle.isOn = false;
            aiToggle.isOn = true;

            licenseToggle.interactable = _authentication.HasAuthenticatedUser;
        }

        /// <summary>
        /// Each toggle that is on clears its own cache, in the order written. The organisation step
        /// runs before the user step, which deletes the key that the organisation step reads, so
        /// both can be chosen together.
        /// </summary>
        public void ClearCache()
        {
            if (organisationToggle.isOn)
            {
                // GetString returns the given null default when the key is missing, so with no
                // recorded organisation nothing is deleted.
                string latestOrg = PlayerPrefs.GetString("latestLoggedInOrganisation", null);
                if (latestOrg != null) CacheSystem.DeleteOrganisationCache(latestOrg);
            }
            if (userToggle.isOn)
            {
                PlayerPrefs.DeleteKey("latestLoggedInOrganisation");
                PlayerPrefs.DeleteKey("username");
                PlayerPrefs.DeleteKey("AudioDeviceName");
            }
            if (graphicsToggle.isOn) AddressableContent.DeleteCacheFiles();
            if (licenseToggle.isOn) CacheSystem.DeleteLicenseCache();
            if (aiToggle.isOn) AISystem.DeleteTextToSpeechDataCache();
        }
    }
}
