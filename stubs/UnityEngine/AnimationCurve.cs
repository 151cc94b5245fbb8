// Stand-in for UnityEngine.AnimationCurve and Keyframe: a Hermite curve evaluated from its keys, as Unity evaluates it.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;

        public Keyframe(float time, float value) : this(time, value, 0f, 0f)
        {
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }
    }

    [Serializable]
    public class AnimationCurve
    {
        [SerializeField]
        private Keyframe[] _keys;

        public AnimationCurve(params Keyframe[] keys) => _keys = keys ?? Array.Empty<Keyframe>();

        public AnimationCurve() : this(Array.Empty<Keyframe>())
        {
        }

        public Keyframe[] keys
        {
            get => (Keyframe[])_keys.Clone();
            set => _keys = value ?? Array.Empty<Keyframe>();
        }

        public int length => _keys.Length;

        public Keyframe this[int index] => _keys[index];

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float tangent = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, tangent), new Keyframe(timeEnd, valueEnd, tangent, 0f));
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value)
            => new AnimationCurve(new Keyframe(timeStart, value), new Keyframe(timeEnd, value));

        public float Evaluate(float time)
        {
            if (_keys.Length == 0)
            {
                return 0f;
            }

            if (time <= _keys[0].time)
            {
                return _keys[0].value;
            }

            Keyframe last = _keys[_keys.Length - 1];
            if (time >= last.time)
            {
                return last.value;
            }

            for (int i = 0; i < _keys.Length - 1; i++)
            {
                Keyframe a = _keys[i];
                Keyframe b = _keys[i + 1];
                if (time > b.time)
                {
                    continue;
                }

                float dt = b.time - a.time;
                float t = (time - a.time) / dt;
                float t2 = t * t;
                float t3 = t2 * t;
                return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * a.outTangent * dt
                       + (-2f * t3 + 3f * t2) * b.value + (t3 - t2) * b.inTangent * dt;
            }

            return last.value;
        }
    }
}
