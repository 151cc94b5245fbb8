// Stand-in for UnityEngine.Audio (AudioMixer, AudioMixerGroup): a mixer keeps the values of its exposed parameters; nothing is mixed.
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        private readonly Dictionary<string, float> _values = new Dictionary<string, float>();

        /// <summary>Stand-in only: a mixer asset (Unity loads them from the project).</summary>
        public AudioMixer(string name)
        {
            this.name = name;
        }

        /// <summary>Sets an exposed parameter; the stand-in's mixer exposes every name it is given.</summary>
        public bool SetFloat(string name, float value)
        {
            _values[name] = value;
            return true;
        }

        /// <summary>The parameter's value; false (and 0) for a parameter that was never set.</summary>
        public bool GetFloat(string name, out float value) => _values.TryGetValue(name, out value);
    }

    public class AudioMixerGroup : Object
    {
        /// <summary>Stand-in only: a group of the mixer asset.</summary>
        public AudioMixerGroup(AudioMixer audioMixer, string name)
        {
            this.audioMixer = audioMixer;
            this.name = name;
        }

        public AudioMixer audioMixer { get; }
    }
}
