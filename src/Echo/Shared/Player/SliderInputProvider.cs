/*
 * Abstract slider that concrete UI sliders implement: they raise ValueChanged through
 * OnValueChanged and let callers set the value through SetValueWithoutNotify. SelectWithMouse
 * frees the cursor and warps the mouse onto the handle by projecting the handle's world position
 * through the given camera.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Echo.Shared.Player
{
    public abstract class SliderInputProvider : MonoBehaviour
    {
        public abstract bool WholeNumbers { get; }

        /// <summary>
        /// True whenever the pointer is over any UI object of the current EventSystem, not only
        /// this slider.
        /// </summary>
        public bool IsBeingInteractedWith => EventSystem.current.IsPointerOverGameObject();

        public abstract RectTransform HandleRect { get; }

        public event Action<float> ValueChanged;

        public abstract void SetValueWithoutNotify(float value);

        protected void OnValueChanged(float value)
        {
            ValueChanged?.Invoke(value);
        }

        public void SelectWithMouse(Camera eventCamera)
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            
            RectTransform handleRect = HandleRect;
            
            Vector2 position = RectTransformUtility.WorldToScreenPoint(eventCamera, handleRect.position);
            // The warp is skipped when no mouse is present, but the cursor stays unlocked.
            Mouse.current?.WarpCursorPosition(position);
        }
    }
}
