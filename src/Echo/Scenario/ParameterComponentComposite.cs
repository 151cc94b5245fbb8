/*
 * Fans one parameter instance out to a set of child components of the same instance type, so
 * several visual components can share one parameter. Each lifecycle call is repeated on every
 * child in array order. This covers instance assignment, link and unlink, state changes, pause,
 * continue, stop, reinitialize and reset. The composite runs its own base behaviour first where it
 * has any.
 */
using UnityEngine;

namespace Echo.Scenario
{
    public class ParameterComponentComposite<T> : ParameterComponent<T> where T : ParameterInstance
    {
        [SerializeField]
        private ParameterComponent<T>[] _parameterComponents;

        /// <summary>
        /// Hands the current instance to each child at startup, before any linking happens;
        /// subclasses that override this should call it.
        /// </summary>
        protected virtual void Awake()
        {
            foreach (var component in _parameterComponents)
            {
                component.SetInstance(Instance);
            }
        }

        private void OnValidate()
        {
            // Runs only in play mode when a controller is assigned, and replays an editor change
            // so inspector edits reach the children at once.
            if (!Application.isPlaying || Instance.Controller == ParameterController.NONE)
            {
                return;
            }

            var actorNumber = Instance.ControllerActorNumber;
            OnChangeStateRequest(ParameterStateChange.Editor(actorNumber));
        }

        public override void SetInstance(ParameterInstance instance)
        {
            base.SetInstance(instance);
            foreach (var component in _parameterComponents)
            {
                component.SetInstance(instance);
            }
        }

        /// <summary>
        /// The same change object goes to every child, with no filtering by the composite.
        /// </summary>
        public override void OnChangeStateRequest(ParameterStateChange change)
        {
            foreach (var component in _parameterComponents)
            {
                component.OnChangeStateRequest(change);
            }
        }

        public override void OnPause()
        {
            foreach (var component in _parameterComponents)
            {
                component.OnPause();
            }
        }

        public override void OnContinue()
        {
            foreach (var component in _parameterComponents)
            {
                component.OnContinue();
            }
        }

        public override void OnStop()
        {
            foreach (var component in _parameterComponents)
            {
                component.OnStop();
            }
        }

        public override void OnLinkedToInstance(ParameterController controller)
        {
            // The base call links this object's own constraints before the children link theirs.
            base.OnLinkedToInstance(controller);

            foreach (var component in _parameterComponents)
            {
                component.OnLinkedToInstance(controller);
            }
        }

        public override void OnBeforeUnlinkFromInstance()
        {
            // Unlinks this object's constraints first, then each child.
            base.OnBeforeUnlinkFromInstance();

            foreach (var component in _parameterComponents)
            {
                component.OnBeforeUnlinkFromInstance();
            }
        }

        public override void OnReInitialize()
        {
            base.OnReInitialize();
            foreach (var component in _parameterComponents)
            {
                component.OnReInitialize();
            }
        }

        /// <summary>
        /// Resets this component's instance, then each child's.
        /// </summary>
        public override void ResetInstance()
        {
            base.ResetInstance();
            foreach (var component in _parameterComponents)
            {
                component.ResetInstance();
            }
        }
    }
}
