using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Echo.Shared.VR
{
    /// <summary>
    /// This script checks for overlapping collider and buttons and when invoked, triggers the OnClick event.
    /// It uses the hand info provider to determine if the user is pointing their index finger.
    /// A button can only be activated when the hand is pointing, thus preventing accidental presses.
    /// </summary>
    public class VRUITouchInteractor : MonoBehaviour
    {
        [SerializeField] private AudioClip _clickSound;

        private const float PRESS_COOLDOWN = 0.75f;

        private readonly List<Button> _overlappingButtons = new List<Button>();

        private Collider _collider;
        private IHandInfoProvider _handInfo;
        private AudioSource _audioSource;

        private float _currentPressCooldown;
        private bool _isCoolingDownFromButtonPress;

        private void Awake()
        {
            _collider = GetComponent<Collider>();
            _audioSource = GetComponent<AudioSource>();
        }

        private void FixedUpdate()
        {
            if (_handInfo == null || (_handInfo != null && !_handInfo.IsPointing))
            {
                _overlappingButtons.RemoveAll(button => button == null || !IsButtonOverlappingCollider(button));
                return;
            }

            if (_isCoolingDownFromButtonPress)
            {
                _currentPressCooldown += Time.fixedDeltaTime;

                if (_currentPressCooldown < PRESS_COOLDOWN)
                {
                    return;
                }
                else
                {
                    _isCoolingDownFromButtonPress = false;
                    _currentPressCooldown = 0;
                }
            }

            foreach (var canvas in VRUICanvas.instances)
            {
                if (!canvas.gameObject.activeInHierarchy)
                {
                    continue;
                }

                foreach (Button button in canvas.GetButtons())
                {
                    if (!button.gameObject.activeInHierarchy || 
                        !button.enabled || 
                        !button.interactable)
                    {
                        continue;
                    }

                    if (!IsButtonOverlappingCollider(button))
                    {
                        _overlappingButtons.Remove(button);
                    }
                    else
                    {
                        if (!_overlappingButtons.Contains(button))
                        {
                            OnButtonOverlap(button);
                            _overlappingButtons.Add(button);

                            _isCoolingDownFromButtonPress = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds the passed component with information about the hand interacting. Used to determine if it makes sense to interact with the button due to some 
        /// state.
        /// </summary>
        public void AddHandInfo(IHandInfoProvider handCollisionInfo)
        {
            _handInfo = handCollisionInfo;
        }

        private bool IsButtonOverlappingCollider(Button button)
        {
            if (_collider is not SphereCollider)
            {
                return false;
            }

            return UIUtility.IsButtonOverlappingCollider(button, (SphereCollider)_collider);
        }

        private void OnButtonOverlap(Button button)
        {
            var data = new PointerEventData(EventSystem.current)
            {
                position = button.transform.position
            };

            if (_audioSource != null && _clickSound != null)
            {
                _audioSource.PlayOneShot(_clickSound);
            }

            // If we have an event trigger we need to invoke those callbacks.
            if (TryTriggerEventTrigger(button, data))
            {
                return;
            }

            // Try to trigger any pointer down handlers before resorting to invoking the onclick event , since they will be called automatically if they're present.
            if (TryTriggerPointerDownHandler(button, data))
            {
                return;
            }

            button.onClick.Invoke();
        }

        private bool TryTriggerEventTrigger(Button button, PointerEventData data)
        {
            if (!button.TryGetComponent(out EventTrigger eventTrigger))
            {
                return false;
            }

            bool didExecute = false;

            foreach (var trigger in eventTrigger.triggers)
            {
                // Only trigger events for "Pointer Click" since there is currently no events to handle the other event types and we need to
                // avoid calling invoking that more than once.
                if (trigger.eventID == EventTriggerType.PointerClick)
                {
                    trigger.callback.Invoke(data);
                    didExecute = true;
                }
            }

            return didExecute;
        }

        private bool TryTriggerPointerDownHandler(Button button, PointerEventData data)
        {
            var handlers = button.GetComponents<IPointerDownHandler>();

            // Only trigger the default onClick event.
            if (handlers.Length == 1)
            {
                return false;
            }
            else
            {
                foreach (var handler in handlers)
                {
                    if (handler is Button)
                    {
                        // skip the Button handler itself.
                        continue;
                    }

                    // Trigger the pointer down method for the scripts on that button. This should handle different focus methods.
                    handler.OnPointerDown(data);
                }

                return true;
            }
        }
    }
}
