/*
 * Merges several collision providers into one collision state by listening to each child's
 * CollisionStateChanged. A child entering Colliding is forwarded only when the composite is not
 * already Colliding. A child returning to None is forwarded only when all children are None. With
 * children A and B: A hits and the composite enters Colliding; B hits and nothing is sent; A
 * leaves, but B still collides, so nothing is sent; B leaves and None is sent.
 */
using System.Linq;
using UnityEngine;

namespace Echo.Scenario.InputProviders
{

    public class CollisionStateProviderComposite : CollisionStateProvider
    {
        [Header("Providers")]
        [SerializeField]
        CollisionStateProvider[] _stateProviders;



        private void OnEnable()
        {
            foreach (CollisionStateProvider stateProvider in _stateProviders)
            {
                // Subscribes on enable and removes on disable, so a disabled composite ignores its
                // children.
                stateProvider.CollisionStateChanged.AddListener(OnProviderCollisionStateChanged);
            }
        }

        private void OnDisable()
        {
            foreach (CollisionStateProvider stateProvider in _stateProviders)
            {
                stateProvider.CollisionStateChanged.RemoveListener(OnProviderCollisionStateChanged);
            }
        }

        private void OnProviderCollisionStateChanged(CollisionState newState)
        {
            switch (newState)
            {
                // Any CollisionState value other than None and Colliding falls through the switch
                // and is ignored.
                case CollisionState.None:
                    
                    // Check if none of the providers are colliding before sending an exit event...
                    if(_stateProviders.All(sp => sp.CurrentState == CollisionState.None))
                    {
                        OnCollisionStateChanged(CollisionState.None);
                    }
                    break;

                case CollisionState.Colliding:

                    // Check if the current state was already colliding before sending an entered event...
                    if (CurrentState != CollisionState.Colliding)
                    {
                        OnCollisionStateChanged(CollisionState.Colliding);
                    }
                    break;
            }

            return;
        }
    }

}
