/*
 * Turns particle collision and trigger messages into collision state. Particles send no exit
 * message, so an exit is inferred: after the interval passes with no further particle event, None
 * is reported and both flags are cleared.
 */
using UnityEngine;

namespace Echo.Scenario.InputProviders
{
    public class ParticleCollisionStateProvider : CollisionStateProvider
    {
        [SerializeField]
        float   _collisionCheckInterval = 0.25f;

        float   _timeTillNextCheck;

        bool    _isColliding;
        bool    _isTriggered;


        private void Update()
        {
            if (!_isColliding && !_isTriggered)
            {
                return;
            }

            _timeTillNextCheck += Time.deltaTime;

            // Events reset the timer to zero. With the default 0.25, a hit at time 0 followed by
            // silence reports None in the first frame after 0.25 seconds.
            if (_timeTillNextCheck > _collisionCheckInterval)
            {
                OnCollisionStateChanged(CollisionState.None);

                _isColliding = _isTriggered = false;
            }
        }


        private void OnParticleCollision(GameObject other)
        {
            // Collision and trigger are tracked separately, so one of each sends Colliding twice,
            // while repeats of the same kind only restart the timer.
            if (!_isColliding)
            {
                OnCollisionStateChanged(CollisionState.Colliding);
                _isColliding = true;
            }
            _timeTillNextCheck = 0;
        }
        private void OnParticleTrigger()
        {
            if (!_isTriggered)
            {
                OnCollisionStateChanged(CollisionState.Colliding);
                _isTriggered = true;
            }
            _timeTillNextCheck = 0;
        }
    }
}
