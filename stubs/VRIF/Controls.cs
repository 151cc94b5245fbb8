// Stand-in for BNG (BNG VR Interaction Framework) physical controls: Lever, HingeHelper, Button; they keep their angle and raise their events.
using UnityEngine;
using UnityEngine.Events;

namespace BNG
{
    [System.Serializable]
    public class FloatEvent : UnityEvent<float>
    {
    }

    public class Lever : MonoBehaviour
    {
        public float MinimumXRotation = -45f;

        public float MaximumXRotation = 45f;

        /// <summary>Position of the lever between minimum (0) and maximum (100).</summary>
        public float LeverPercentage;

        public UnityEvent onLeverDown = new UnityEvent();

        public UnityEvent onLeverUp = new UnityEvent();

        private bool _isDown;
        private bool _isUp;

        /// <summary>Turns the lever to the angle around its x axis; reaching the minimum raises onLeverDown, the maximum onLeverUp.</summary>
        public void SetLeverAngle(float angle)
        {
            angle = Mathf.Clamp(angle, MinimumXRotation, MaximumXRotation);
            transform.localEulerAngles = new Vector3(angle, 0f, 0f);
            LeverPercentage = Mathf.InverseLerp(MinimumXRotation, MaximumXRotation, angle) * 100f;

            bool isDown = LeverPercentage <= 1f;
            bool isUp = LeverPercentage >= 99f;
            if (isDown && !_isDown)
            {
                onLeverDown.Invoke();
            }

            if (isUp && !_isUp)
            {
                onLeverUp.Invoke();
            }

            _isDown = isDown;
            _isUp = isUp;
        }
    }

    public class HingeHelper : MonoBehaviour
    {
        public bool SnapToDegrees;

        public float SnapDegrees = 5f;

        public Transform SnapGraphics;

        public FloatEvent onHingeChange = new FloatEvent();

        public FloatEvent onHingeSnapChange = new FloatEvent();

        public virtual void OnHingeChange(float hingeAngle)
        {
            onHingeChange.Invoke(hingeAngle);
        }

        public virtual void OnSnapChange(float yAngle)
        {
            onHingeSnapChange.Invoke(yAngle);
        }
    }

    /// <summary>A physical push button; a run presses it by invoking its events.</summary>
    public class Button : MonoBehaviour
    {
        public UnityEvent onButtonDown = new UnityEvent();

        public UnityEvent onButtonUp = new UnityEvent();
    }
}
