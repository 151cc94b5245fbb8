using System.Collections.Generic;
using Photon.Voice.Unity;
using UnityEngine;

namespace Echo.Audio
{
    /// <summary>
    /// Lists the recording devices the voice chat can use.
    /// </summary>
    public class AudioDeviceProvider : MonoBehaviour
    {
        public struct AudioDevice
        {
            public string name;
            public string displayName;
        }

        public IEnumerable<AudioDevice> devices
        {
            get
            {
                foreach (string deviceName in UnityMicrophone.devices)
                {
                    yield return new AudioDevice { name = deviceName, displayName = deviceName };
                }
            }
        }
    }
}
