// Stand-in for UnityEngine.ParticleSystem (main module, MinMaxCurve, play state) and ParticleSystemCurveMode: the system keeps its settings and state; no particles exist.
namespace UnityEngine
{
    public enum ParticleSystemCurveMode
    {
        Constant = 0,
        Curve = 1,
        TwoCurves = 2,
        TwoConstants = 3
    }

    public class ParticleSystem : Component
    {
        private MinMaxCurve _startSize = new MinMaxCurve(1f);
        private MinMaxCurve _startLifetime = new MinMaxCurve(5f);
        private Playback _playback;

        public MainModule main => new MainModule(this);

        public bool isPlaying => State.playing && !State.paused;

        public bool isPaused => State.paused;

        /// <summary>A system loops: it is stopped only by Stop (it starts stopped).</summary>
        public bool isStopped => !State.playing;

        public void Play()
        {
            State.playing = true;
            State.paused = false;
        }

        public void Pause()
        {
            if (State.playing)
            {
                State.paused = true;
            }
        }

        public void Stop()
        {
            State.playing = false;
            State.paused = false;
        }

        /// <summary>
        /// Stand-in only: a particle of this system hit the other object's collider: as Unity does, the scripts of this
        /// system's object get OnParticleCollision(other) and the scripts of the other object get
        /// OnParticleCollision(this system's object).
        /// </summary>
        public void ReportParticleCollision(GameObject other)
        {
            EngineLoop.SendMessageToGameObject(gameObject, "OnParticleCollision", other);
            if (other != gameObject)
            {
                EngineLoop.SendMessageToGameObject(other, "OnParticleCollision", gameObject);
            }
        }

        /// <summary>Stand-in only: particles met the trigger module's conditions: this system's scripts get OnParticleTrigger().</summary>
        public void ReportParticleTrigger() => EngineLoop.SendMessageToGameObject(gameObject, "OnParticleTrigger");

        /// <summary>The play state of this system (Instantiate copies fields, so a copy that still holds its original's starts afresh).</summary>
        private Playback State => _playback != null && _playback.owner == GetInstanceID() ? _playback : _playback = new Playback(GetInstanceID());

        public struct MainModule
        {
            private readonly ParticleSystem _system;

            internal MainModule(ParticleSystem system)
            {
                _system = system;
            }

            public MinMaxCurve startSize
            {
                get => _system._startSize;
                set => _system._startSize = value;
            }

            public MinMaxCurve startLifetime
            {
                get => _system._startLifetime;
                set => _system._startLifetime = value;
            }
        }

        public struct MinMaxCurve
        {
            private readonly ParticleSystemCurveMode m_Mode;
            private readonly float m_ConstantMin;
            private readonly float m_ConstantMax;

            public MinMaxCurve(float constant)
            {
                m_Mode = ParticleSystemCurveMode.Constant;
                m_ConstantMin = 0f;
                m_ConstantMax = constant;
            }

            public MinMaxCurve(float min, float max)
            {
                m_Mode = ParticleSystemCurveMode.TwoConstants;
                m_ConstantMin = min;
                m_ConstantMax = max;
            }

            public ParticleSystemCurveMode mode => m_Mode;

            /// <summary>The constant of a Constant curve (Unity keeps it as constantMax).</summary>
            public float constant => m_ConstantMax;

            public float constantMin => m_ConstantMin;

            public float constantMax => m_ConstantMax;
        }

        private sealed class Playback
        {
            public readonly int owner;
            public bool playing;
            public bool paused;

            public Playback(int owner)
            {
                this.owner = owner;
            }
        }
    }
}
