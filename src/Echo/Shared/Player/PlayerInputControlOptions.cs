/*
 * Serializable bundle of settings given to each input driver: the input actions to listen to, and
 * tuning values for movement, jumping, gravity and looking. Drivers read it through their options
 * field, and OverrideInputControlOptions can replace it at runtime.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Echo.Shared.Player
{
    [System.Serializable]
    public class PlayerInputControlOptions
    {
        [Header("Interaction")]
        public bool enableInteraction;

        [Header("Input Actions")]
        public InputActionProperty moveAction;
        public InputActionProperty lookAction;
        public InputActionProperty jumpAction;
        public InputActionProperty sprintAction;
        public InputActionProperty menuAction;
        public InputActionProperty offsetAction;

        [Header("Movement")]
        public float movementSpeed = 1.5f;
        public float sprintMultiplier = 2f;
        public float jumpPower = 5f;
        /// <summary>
        /// Given as a positive magnitude; the keyboard and mouse driver subtracts it from vertical
        /// speed each airborne frame.
        /// </summary>
        public float gravity = 9.81f;

        [Header("Look Settings")]
        public float lookSensitivity = 1f;
        /// <summary>
        /// Degrees above and below level; used as a symmetric clamp on camera pitch.
        /// </summary>
        public float lookVerticalLimit = 60f;
    }
}
