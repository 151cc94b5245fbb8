/*
 * Scales the start size and start lifetime of several particle systems with a float parameter, and
 * passes pause, continue and stop on to them. In Start, each system's authored start size and
 * lifetime are multiplied by the parameter's minimum and maximum to give two endpoint curves. On
 * each state change, the code interpolates between those endpoints by the current value's fraction
 * of the range. Only constant and two-constant curve modes are handled; any other mode throws. The
 * endpoints are taken once from the authored settings at Start, so later edits to those curves are
 * not picked up.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario
{
    public class ParameterParticles : ParameterComponent<FloatInstance>
    {
        [Header("Graphic Values")]
        [SerializeField]
        private ParticleSystem[] _particleSystems;

        /// <summary>
        /// Parallel arrays indexed like _particleSystems, holding each system's size and lifetime
        /// at the parameter's minimum and maximum.
        /// </summary>
        private ParticleSystem.MinMaxCurve[] _minStartSizes;
        private ParticleSystem.MinMaxCurve[] _maxStartSizes;
        private ParticleSystem.MinMaxCurve[] _minStartLifeTimes;
        private ParticleSystem.MinMaxCurve[] _maxStartLifeTimes;
        /// <summary>
        /// OnValidate checks this because the endpoint arrays are null until Start has run.
        /// </summary>
        private bool _hasSetMinMaxValuesForParticleSystems;

        private void Start()
        {
            SetMinMaxValuesForParticleSystems();
        }

        private void OnValidate()
        {
            if (!Application.isPlaying || Instance.Controller == ParameterController.NONE)
            {
                return;
            }
            // Inspector edits before Start are ignored instead of touching the unset endpoint
            // arrays.
            if (!_hasSetMinMaxValuesForParticleSystems)
            {
                return;
            }
            UpdateParticles();
        }

        public override void OnChangeStateRequest(ParameterStateChange change)
        {
            UpdateParticles();
        }

        public override void OnPause()
        {
            PauseParticles();
        }

        public override void OnContinue()
        {
            PlayParticles();
        }

        public override void OnStop()
        {
            StopParticles();
        }

        private void SetMinMaxValuesForParticleSystems()
        {
            _minStartSizes = new ParticleSystem.MinMaxCurve[_particleSystems.Length];
            _maxStartSizes = new ParticleSystem.MinMaxCurve[_particleSystems.Length];
            _minStartLifeTimes = new ParticleSystem.MinMaxCurve[_particleSystems.Length];
            _maxStartLifeTimes = new ParticleSystem.MinMaxCurve[_particleSystems.Length];

            for (int i = 0; i < _particleSystems.Length; i++)
            {
                ParticleSystem.MainModule module = _particleSystems[i].main;
                // Example: an authored constant size of 2 with an instance range of 0.5..3 gives
                // endpoints 1 and 6.
                _minStartSizes[i] = CreateStartSize(module, Instance.minValue);
                _maxStartSizes[i] = CreateStartSize(module, Instance.maxValue);
                _minStartLifeTimes[i] = CreateStartLifeTime(module, Instance.minValue);
                _maxStartLifeTimes[i] = CreateStartLifeTime(module, Instance.maxValue);
            }

            _hasSetMinMaxValuesForParticleSystems = true;
        }

        private ParticleSystem.MinMaxCurve CreateStartSize(ParticleSystem.MainModule module, float value)
        {
            switch (module.startSize.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    return new ParticleSystem.MinMaxCurve(module.startSize.constant * value);
                // Both constants are scaled by the same factor, so the spread between them grows
                // and shrinks with the value.
                case ParticleSystemCurveMode.TwoConstants:
                    float min = module.startSize.constantMin * value;
                    float max = module.startSize.constantMax * value;
                    return new ParticleSystem.MinMaxCurve(min, max);
                default:
                    throw new System.NotImplementedException();
            }
        }

        private ParticleSystem.MinMaxCurve CreateStartLifeTime(ParticleSystem.MainModule module, float value)
        {
            switch (module.startLifetime.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    return new ParticleSystem.MinMaxCurve(module.startLifetime.constant * value);
                case ParticleSystemCurveMode.TwoConstants:
                    float min = module.startLifetime.constantMin * value;
                    float max = module.startLifetime.constantMax * value;
                    return new ParticleSystem.MinMaxCurve(min, max);
                default:
                    throw new System.NotImplementedException();
            }
        }

        private void UpdateParticles()
        {
            // Fraction of the parameter range, clamped to 0..1. Continuing the example, a value of
            // 1.75 gives 0.5 and a start size of 3.5.
            float instanceValue = Mathf.InverseLerp(Instance.minValue, Instance.maxValue, Instance.currentValue);
            for (int i = 0; i < _particleSystems.Length; i++)
            {
                // MainModule is a struct, but in Unity its setters write through to the particle
                // system, so assigning to this local copy is enough.
                ParticleSystem.MainModule module = _particleSystems[i].main;
                module.startSize = LerpStartSize(module, _minStartSizes[i], _maxStartSizes[i], instanceValue);
                module.startLifetime = LerpStartLifeTime(module, _minStartLifeTimes[i], _maxStartLifeTimes[i], instanceValue);
            }
        }

        private ParticleSystem.MinMaxCurve LerpStartSize(ParticleSystem.MainModule module, ParticleSystem.MinMaxCurve min, ParticleSystem.MinMaxCurve max, float percentage)
        {
            // The mode is read from the live module. Each branch writes back a curve of the same
            // mode, so the module stays consistent with how the endpoints were built.
            switch (module.startSize.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    float constant = min.constant;
                    float constant1 = max.constant;
                    return new ParticleSystem.MinMaxCurve(Mathf.Lerp(constant, constant1, percentage));
                case ParticleSystemCurveMode.TwoConstants:
                    // In two-constant mode the lower and upper bounds are interpolated separately
                    // between their own endpoints.
                    float min1 = Mathf.Lerp(min.constantMin, max.constantMin, percentage);
                    float max1 = Mathf.Lerp(min.constantMax, max.constantMax, percentage);
                    return new ParticleSystem.MinMaxCurve(min1, max1);
                default:
                    throw new System.NotImplementedException();
            }
        }

        private ParticleSystem.MinMaxCurve LerpStartLifeTime(ParticleSystem.MainModule module, ParticleSystem.MinMaxCurve min, ParticleSystem.MinMaxCurve max, float percentage)
        {
            switch (module.startLifetime.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    float constant = min.constant;
                    float constant1 = max.constant;
                    return new ParticleSystem.MinMaxCurve(Mathf.Lerp(constant, constant1, percentage));
                case ParticleSystemCurveMode.TwoConstants:
                    float min1 = Mathf.Lerp(min.constantMin, max.constantMin, percentage);
                    float max1 = Mathf.Lerp(min.constantMax, max.constantMax, percentage);
                    return new ParticleSystem.MinMaxCurve(min1, max1);
                default:
                    throw new System.NotImplementedException();
            }
        }

        private void StopParticles()
        {
            foreach (ParticleSystem particle in _particleSystems)
            {
                // Playing and paused systems are stopped; systems that are already stopped are
                // left alone.
                if (particle.isPlaying || particle.isPaused)
                {
                    particle.Stop();
                }
            }
        }

        private void PauseParticles()
        {
            foreach (ParticleSystem particle in _particleSystems)
            {
                // Only playing systems are paused, so a stopped system stays stopped.
                if (particle.isPlaying)
                {
                    particle.Pause();
                }
            }
        }

        private void PlayParticles()
        {
            foreach (ParticleSystem particle in _particleSystems)
            {
                // Continue restarts both paused and stopped systems, so a system stopped by OnStop
                // plays again on the next continue.
                if (particle.isStopped || particle.isPaused)
                {
                    particle.Play();
                }
            }
        }
    }
}
