// Stand-in for UnityEngine's legacy Animation and AnimationState: clips play once on the player loop's clock; nothing is animated.
using System;

namespace UnityEngine
{
    public sealed class AnimationState
    {
        private readonly Animation _owner;
        private readonly int _index;

        internal AnimationState(Animation owner, int index)
        {
            _owner = owner;
            _index = index;
        }

        public float length => _owner.Length(_index);

        /// <summary>The time in the clip (seconds): while it plays it runs on the player loop's clock.</summary>
        public float time
        {
            get => _owner.Clip(_index).CurrentTime;
            set => _owner.SetTime(_index, value);
        }
    }

    public class Animation : Behaviour
    {
        private ClipAsset[] _clips = Array.Empty<ClipAsset>();
        private Playback _playback;

        /// <summary>The state of the clip with that name, or null when the component has no such clip.</summary>
        public AnimationState this[string name]
        {
            get
            {
                int index = IndexOf(name);
                return index < 0 ? null : new AnimationState(this, index);
            }
        }

        public bool isPlaying
        {
            get
            {
                for (int i = 0; i < _clips.Length; i++)
                {
                    if (Clip(i).playing)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>Plays the default (first) clip; false when there is none.</summary>
        public bool Play() => _clips.Length > 0 && Play(_clips[0].name);

        /// <summary>Plays the clip from its current time and stops the others; false when there is no such clip.</summary>
        public bool Play(string animation)
        {
            int index = IndexOf(animation);
            if (index < 0)
            {
                return false;
            }

            ClipPlay[] plays = State.plays;
            for (int i = 0; i < plays.Length; i++)
            {
                if (i != index)
                {
                    plays[i] = default;
                }
            }

            if (!Clip(index).playing)
            {
                plays[index].playing = true;
                plays[index].startedAt = Time.time;
            }

            return true;
        }

        /// <summary>Stops every clip and rewinds it.</summary>
        public void Stop() => Array.Clear(State.plays, 0, _clips.Length);

        public void Rewind()
        {
            for (int i = 0; i < _clips.Length; i++)
            {
                SetTime(i, 0f);
            }
        }

        /// <summary>Stand-in only: gives the component a clip of that name and length (seconds), as its clip list would hold it.</summary>
        public void AddClip(string name, float length)
        {
            Array.Resize(ref _clips, _clips.Length + 1);
            _clips[_clips.Length - 1] = new ClipAsset { name = name, length = length };
        }

        internal float Length(int index) => _clips[index].length;

        /// <summary>The clip's play state now: a clip plays once, so when its end has passed it stops and rewinds (Unity's default wrap mode).</summary>
        internal ClipPlay Clip(int index)
        {
            ClipPlay[] plays = State.plays;
            if (plays[index].playing && plays[index].CurrentTime >= _clips[index].length)
            {
                plays[index] = default;
            }

            return plays[index];
        }

        internal void SetTime(int index, float time)
        {
            ClipPlay[] plays = State.plays;
            plays[index].time = time;
            plays[index].startedAt = Time.time;
        }

        private int IndexOf(string name) => Array.FindIndex(_clips, c => c.name == name);

        /// <summary>The play state of this component's clips (Instantiate copies fields, so a copy that still holds its original's starts afresh).</summary>
        private Playback State
        {
            get
            {
                if (_playback == null || _playback.owner != GetInstanceID())
                {
                    _playback = new Playback(GetInstanceID());
                }

                if (_playback.plays.Length < _clips.Length)
                {
                    Array.Resize(ref _playback.plays, _clips.Length);
                }

                return _playback;
            }
        }

        private struct ClipAsset
        {
            public string name;
            public float length;
        }

        internal struct ClipPlay
        {
            public bool playing;
            public float time;
            public float startedAt;

            public float CurrentTime => playing ? time + (Time.time - startedAt) : time;
        }

        private sealed class Playback
        {
            public readonly int owner;
            public ClipPlay[] plays = Array.Empty<ClipPlay>();

            public Playback(int owner)
            {
                this.owner = owner;
            }
        }
    }
}
