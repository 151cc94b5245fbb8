// Stand-in for UnityEngine.Video (VideoPlayer, VideoClip, VideoSource): the player plays on the player loop's clock; nothing is decoded or shown.
using System;

namespace UnityEngine.Video
{
    public enum VideoSource
    {
        VideoClip = 0,
        Url = 1
    }

    public sealed class VideoClip : Object
    {
        /// <summary>Stand-in only: a video clip asset of that name, length (seconds) and frame rate.</summary>
        public VideoClip(string name, double length, double frameRate)
        {
            this.name = name;
            this.length = length;
            this.frameRate = frameRate;
        }

        internal double length { get; }

        internal double frameRate { get; }
    }

    public class VideoPlayer : Behaviour
    {
        private Playback _playback;

        public VideoSource source { get; set; } = VideoSource.VideoClip;

        public VideoClip clip { get; set; }

        public string url { get; set; } = "";

        public RenderTexture targetTexture { get; set; }

        /// <summary>True from Play until Stop or Pause, or until a clip's end has passed (it does not loop).</summary>
        public bool isPlaying
        {
            get
            {
                Playback state = Update();
                return state.playing && !state.paused;
            }
        }

        public bool isPaused => State.playing && State.paused;

        /// <summary>
        /// The index of the frame shown: -1 when none is (before Play, after Stop). Frames of a clip follow its frame rate; a
        /// URL's file is not decoded, so it stays on frame 0. Setting it seeks there.
        /// </summary>
        public long frame
        {
            get
            {
                Playback state = Update();
                if (!state.hasFrame)
                {
                    return -1;
                }

                double rate = FrameRate;
                return rate > 0 ? (long)Math.Floor(CurrentPosition(state) * rate) : 0;
            }
            set
            {
                Playback state = State;
                double rate = FrameRate;
                state.position = rate > 0 ? value / rate : 0;
                state.startedAt = Time.time;
                state.hasFrame = value >= 0;
            }
        }

        private double FrameRate => source == VideoSource.VideoClip && clip != null ? clip.frameRate : 0;

        /// <summary>Plays the clip or URL from the current position (a clip that has ended starts over); nothing happens without one.</summary>
        public void Play()
        {
            if (source == VideoSource.VideoClip ? clip == null : string.IsNullOrEmpty(url))
            {
                return;
            }

            Playback state = Update();
            if (source == VideoSource.VideoClip && state.position >= clip.length)
            {
                state.position = 0;
            }

            if (!state.playing || state.paused)
            {
                state.startedAt = Time.time;
            }

            state.playing = true;
            state.paused = false;
            state.hasFrame = true;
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

        public void Stop()
        {
            Playback state = State;
            state.playing = false;
            state.paused = false;
            state.hasFrame = false;
            state.position = 0;
        }

        /// <summary>The playback of this player (Instantiate copies fields, so a copy that still holds its original's starts afresh).</summary>
        private Playback State => _playback != null && _playback.owner == GetInstanceID() ? _playback : _playback = new Playback(GetInstanceID());

        private static double CurrentPosition(Playback state)
            => state.playing && !state.paused ? state.position + (Time.time - state.startedAt) : state.position;

        private Playback Update()
        {
            Playback state = State;
            if (state.playing && !state.paused && source == VideoSource.VideoClip && clip != null && CurrentPosition(state) >= clip.length)
            {
                state.playing = false;
                state.position = clip.length;
            }

            return state;
        }

        private sealed class Playback
        {
            public readonly int owner;
            public bool playing;
            public bool paused;
            public bool hasFrame;
            public double position;
            public float startedAt;

            public Playback(int owner)
            {
                this.owner = owner;
            }
        }
    }
}
