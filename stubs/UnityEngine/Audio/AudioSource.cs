// Stand-in for UnityEngine.AudioSource, AudioRolloffMode and AudioSettings: a source plays on the player loop's clock (nothing is heard) and reports the samples it would output.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2
    }

    public static class AudioSettings
    {
        /// <summary>The output's mixing rate (Hz).</summary>
        public static int outputSampleRate => 48000;
    }

    public class AudioSource : Behaviour
    {
        private AudioClip _clip;
        private float _volume = 1f;
        private Playback _playback;

        public AudioSource()
        {
            EngineLoop.Schedule(Tick);
        }

        public AudioClip clip
        {
            get => _clip;
            set
            {
                if (_clip != value)
                {
                    State.Rewind();
                }

                _clip = value;
            }
        }

        /// <summary>As Unity does, the source plays its clip when it becomes active and enabled (checked each frame).</summary>
        public bool playOnAwake { get; set; } = true;

        public bool loop { get; set; }

        public float volume
        {
            get => _volume;
            set => _volume = Mathf.Clamp01(value);
        }

        public float pitch { get; set; } = 1f;

        public float spatialBlend { get; set; }

        public float dopplerLevel { get; set; } = 1f;

        public float spread { get; set; }

        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;

        public float minDistance { get; set; } = 1f;

        public float maxDistance { get; set; } = 500f;

        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>True while the clip plays (until Stop, Pause or, when not looping, its end) or a one-shot still sounds.</summary>
        public bool isPlaying
        {
            get
            {
                Playback state = Update();
                return (state.playing && !state.paused) || state.oneShots.Count > 0;
            }
        }

        /// <summary>Plays the clip from its start; a paused clip resumes where it was, as Unity does.</summary>
        public void Play()
        {
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("Can not play a disabled audio source");
                return;
            }

            Playback state = State;
            if (state.playing && state.paused)
            {
                state.paused = false;
                state.startedAt = Time.time;
                return;
            }

            state.Rewind();
            state.playing = _clip != null;
            state.startedAt = Time.time;
        }

        /// <summary>Plays the clip once over whatever the source plays; isPlaying holds while it sounds.</summary>
        public void PlayOneShot(AudioClip clip)
        {
            if (clip == null)
            {
                Debug.LogWarning("PlayOneShot was called with a null AudioClip.");
                return;
            }

            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("Can not play a disabled audio source");
                return;
            }

            State.oneShots.Add((clip, Time.time));
        }

        public void Stop()
        {
            Playback state = State;
            state.Rewind();
            state.oneShots.Clear();
        }

        public void Pause()
        {
            Playback state = State;
            if (state.playing && !state.paused)
            {
                state.position = CurrentPosition(state);
                state.paused = true;
            }
        }

        /// <summary>
        /// Fills the array with the samples the source outputs now on the channel: its playing clip's samples from the play
        /// position on (looping if it loops) plus the sounding one-shots', times volume. Nothing is heard.
        /// </summary>
        public void GetOutputData(float[] samples, int channel)
        {
            Array.Clear(samples, 0, samples.Length);
            Playback state = Update();
            if (state.playing && !state.paused)
            {
                AddSamples(samples, channel, _clip, CurrentPosition(state), volume, loop);
            }

            foreach (var shot in state.oneShots)
            {
                AddSamples(samples, channel, shot.clip, (Time.time - shot.startedAt) * pitch, volume, false);
            }
        }

        /// <summary>The playback of this source (Instantiate copies fields, so a copy that still holds its original's starts afresh).</summary>
        private Playback State => _playback != null && _playback.owner == GetInstanceID() ? _playback : _playback = new Playback(GetInstanceID());

        private static void AddSamples(float[] samples, int channel, AudioClip clip, float position, float gain, bool looping)
        {
            if (clip == null || clip.samples == 0 || channel < 0 || channel >= clip.channels)
            {
                return;
            }

            var data = new float[clip.samples * clip.channels];
            clip.GetData(data, 0);
            int start = (int)(position * clip.frequency);
            for (int i = 0; i < samples.Length; i++)
            {
                int frame = start + i;
                if (looping)
                {
                    frame %= clip.samples;
                }
                else if (frame >= clip.samples)
                {
                    break;
                }

                samples[i] += data[frame * clip.channels + channel] * gain;
            }
        }

        private float CurrentPosition(Playback state)
        {
            if (!state.playing || state.paused)
            {
                return state.position;
            }

            float position = state.position + (Time.time - state.startedAt) * pitch;
            return loop && _clip.length > 0f ? position % _clip.length : position;
        }

        /// <summary>A clip that is not looping stops when its end has passed; one-shots end with their clip.</summary>
        private Playback Update()
        {
            Playback state = State;
            if (state.playing && !state.paused && !loop && CurrentPosition(state) >= _clip.length)
            {
                state.Rewind();
            }

            float rate = pitch > 0f ? pitch : 1f;
            state.oneShots.RemoveAll(s => s.clip == null || Time.time - s.startedAt >= s.clip.length / rate);
            return state;
        }

        /// <summary>Each frame: a source that became inactive or disabled stops; one that became active plays on awake.</summary>
        private void Tick()
        {
            if (_destroyed)
            {
                return;
            }

            Playback state = State;
            bool active = isActiveAndEnabled;
            if (active && !state.wasActive && playOnAwake && _clip != null)
            {
                Play();
            }
            else if (!active && state.wasActive)
            {
                Stop();
            }

            state.wasActive = active;
            EngineLoop.Schedule(Tick);
        }

        private sealed class Playback
        {
            public readonly int owner;
            public readonly List<(AudioClip clip, float startedAt)> oneShots = new List<(AudioClip, float)>();
            public bool playing;
            public bool paused;
            public float position;
            public float startedAt;
            public bool wasActive;

            public Playback(int owner)
            {
                this.owner = owner;
            }

            public void Rewind()
            {
                playing = false;
                paused = false;
                position = 0f;
            }
        }
    }
}
