using Photon.Voice;
using Photon.Voice.Unity;
using UnityEngine;

namespace Echo.Audio
{
    /// <summary>
    /// Applies the user's microphone settings (device and sensitivity) to the local voice recorder and remembers them.
    /// </summary>
    public class VoiceInteractor
    {
        // The settings menu stores the selected device under the same key.
        private const string SELECTED_DEVICE_PLAYER_PREF_KEY = "SelectedAudioDevice";
        private const string MICROPHONE_SENSITIVITY_PLAYER_PREF_KEY = "MicrophoneSensitivity";

        private readonly AudioDeviceProvider _deviceProvider;
        private readonly Recorder _recorder;

        public VoiceInteractor(AudioDeviceProvider deviceProvider, Recorder recorder)
        {
            _deviceProvider = deviceProvider;
            _recorder = recorder;
        }

        public void InitializeDeviceName()
        {
            if (PlayerPrefUtility.TryGetString(SELECTED_DEVICE_PLAYER_PREF_KEY, out string deviceName))
            {
                SetAudioDevice(deviceName);
            }
        }

        public void InitializeMicrophoneSensitivity()
        {
            if (PlayerPrefs.HasKey(MICROPHONE_SENSITIVITY_PLAYER_PREF_KEY))
            {
                _recorder.VoiceDetectionThreshold = PlayerPrefs.GetFloat(MICROPHONE_SENSITIVITY_PLAYER_PREF_KEY);
            }
        }

        public void SetMicrophoneSensitivity(float value)
        {
            _recorder.VoiceDetectionThreshold = value;
            PlayerPrefs.SetFloat(MICROPHONE_SENSITIVITY_PLAYER_PREF_KEY, value);
        }

        /// <summary>
        /// Records from the device with the given display name, if there is one.
        /// </summary>
        public void SetAudioDevice(string displayName)
        {
            foreach (AudioDeviceProvider.AudioDevice device in _deviceProvider.devices)
            {
                if (device.displayName == displayName)
                {
                    _recorder.MicrophoneDevice = new DeviceInfo(device.name);
                    return;
                }
            }

            Debug.LogWarning($"[Voice] Audio device {displayName} not found.");
        }
    }
}
