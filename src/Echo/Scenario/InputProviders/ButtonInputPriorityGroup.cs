/*
 * Lets only one button in a set fire its events at a time. Awake registers the group with each
 * provider, so the provider's Invoke methods ask HasPriority first. The first provider to ask
 * while no holder exists becomes the holder, and the others are refused. The holder is cleared by
 * OnButtonReleased, which each provider's release event calls once every provider in the set
 * reports Released.
 */
using UnityEngine;

namespace Echo.Scenario.InputProviders
{
    public class ButtonInputPriorityGroup : MonoBehaviour
    {
        [SerializeField]
        ButtonInputProvider[]   _inputProviders;

        /// <summary>
        /// Null means no holder. It is set lazily inside HasPriority and cleared only in
        /// OnButtonReleased.
        /// </summary>
        ButtonInputProvider     _providedWithPriority;

        private void Awake()
        {
            foreach(ButtonInputProvider provider in _inputProviders)
            {
                provider.AddToPriorityGroup(this);
            }
        }

        private void OnEnable()
        {
            foreach (ButtonInputProvider provider in _inputProviders)
            {
                provider.AddReleaseListener(OnButtonReleased);
            }
        }

        private void OnDisable()
        {
            foreach (ButtonInputProvider provider in _inputProviders)
            {
                provider.RemoveReleaseListener(OnButtonReleased);
            }
        }

        public bool HasPriority(ButtonInputProvider provider)
        {
            // With a holder, only that exact provider passes. If A is held and B is pressed, B
            // gets false and its event is dropped.
            if(_providedWithPriority != null)
            {
                return provider == _providedWithPriority;
            }

            Debug.Log("Button provider " + provider.name + " gained focus."); 

            // If there is no current priority provider, this one gets it...
            _providedWithPriority = provider;

            return true;
        }

        private void OnButtonReleased() 
        {
            // Returns at the first provider that is not Released, so the holder survives until all
            // of them are up.
            foreach (ButtonInputProvider provider in _inputProviders)
            {
                // If not all input providers are released, don't reset the priority...
                if (provider.CurrentState != ButtonState.Released)
                {
                    return;
                }
            }

            // Every provider is released, so the next caller of HasPriority takes priority.
            _providedWithPriority = null;
            return;
        }
    }
}
