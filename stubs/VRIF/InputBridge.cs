// Stand-in for BNG (BNG VR Interaction Framework) InputBridge and its enums: controller values that a run sets; haptics reach no device.
using UnityEngine;

namespace BNG
{
    public enum ControllerHand
    {
        Left,
        Right,
        None
    }

    public enum ControllerBinding
    {
        None,
        LeftGrip,
        RightGrip
    }

    public class InputBridge : MonoBehaviour
    {
        private static InputBridge _instance;

        /// <summary>Grip values of the controllers, 0 to 1.</summary>
        public float LeftGrip;

        public float RightGrip;

        public static InputBridge Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindObjectOfType<InputBridge>();
                    if (_instance == null)
                    {
                        _instance = new GameObject("InputBridge").AddComponent<InputBridge>();
                    }
                }

                return _instance;
            }
        }

        public bool GetControllerBindingValue(ControllerBinding binding)
        {
            switch (binding)
            {
                case ControllerBinding.LeftGrip:
                    return LeftGrip > 0.9f;
                case ControllerBinding.RightGrip:
                    return RightGrip > 0.9f;
                default:
                    return false;
            }
        }

        /// <summary>There is no controller to vibrate; the last request is kept (stand-in only: LastVibration).</summary>
        public void VibrateController(float frequency, float amplitude, float duration, ControllerHand hand)
        {
            LastVibration = (hand, frequency, amplitude, duration);
        }

        /// <summary>Stand-in only: the last vibration asked for.</summary>
        public (ControllerHand hand, float frequency, float amplitude, float duration)? LastVibration { get; private set; }
    }
}
