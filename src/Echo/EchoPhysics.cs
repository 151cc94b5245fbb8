/*
 * Switches collisions on or off between the interactable and hand layers and the player and
 * default layers; Enable(true) turns them on.
 */
using Echo.Networking;
using UnityEngine;
using UnityEngine.Rendering;

namespace Echo
{
    public static class EchoPhysics
    {
        public static void Enable(bool value)
        {
            Physics.IgnoreLayerCollision(INTERACTABLE_COLLISION_LAYER, PLAYER_COLLISION_LAYER, ignore: !value);
            Physics.IgnoreLayerCollision(INTERACTABLE_COLLISION_LAYER, DEFAULT_COLLISION_LAYER, ignore: !value);

            Physics.IgnoreLayerCollision(HAND_COLLISION_LAYER, PLAYER_COLLISION_LAYER, ignore: !value);
            Physics.IgnoreLayerCollision(HAND_COLLISION_LAYER, DEFAULT_COLLISION_LAYER, ignore: !value);
        }

        /// <summary>
        /// Layer indices are looked up by name once, when the class is first used, before Enable
        /// runs.
        /// </summary>
        private static int INTERACTABLE_COLLISION_LAYER = LayerMask.NameToLayer("InteractableCollision");
        private static int PLAYER_COLLISION_LAYER = LayerMask.NameToLayer("Player");
        private static int HAND_COLLISION_LAYER = LayerMask.NameToLayer("HandCollision");
        private static int DEFAULT_COLLISION_LAYER = LayerMask.NameToLayer("Default");
    }
}
