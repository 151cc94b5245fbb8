// Stand-in for UnityEngine's colliders (Collider, SphereCollider, MeshCollider, CharacterController) and Mesh: shapes that hold their values; nothing collides by itself.
using System;

namespace UnityEngine
{
    [Flags]
    public enum CollisionFlags
    {
        None = 0,
        Sides = 1,
        Above = 2,
        Below = 4
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        /// <summary>Stand-in only (not read by the project): a trigger collider gets OnTrigger messages from Physics.ReportContactEnter/Exit.</summary>
        public bool isTrigger { get; set; }

        /// <summary>The Rigidbody on this object or the nearest parent, as Unity attaches it.</summary>
        internal Rigidbody AttachedRigidbody => GetComponentInParent<Rigidbody>(true);

        internal bool Participates => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
    }

    public class CharacterController : Collider
    {
        public float height { get; set; } = 2f;

        /// <summary>
        /// Whether the controller stands on the ground. Stand-in only setter: nothing is simulated, so the controller stands
        /// on the scene's floor (true) until a run says otherwise.
        /// </summary>
        public bool isGrounded { get; set; } = true;

        /// <summary>
        /// Moves the transform by the motion; nothing stands in the way. While grounded the vertical part is not applied
        /// (the floor holds the controller at its height). A disabled controller does not move.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            if (!Participates)
            {
                Debug.LogWarning("CharacterController.Move called on inactive controller");
                return CollisionFlags.None;
            }

            CollisionFlags flags = CollisionFlags.None;
            if (isGrounded && motion.y != 0f)
            {
                flags = motion.y < 0f ? CollisionFlags.Below : CollisionFlags.None;
                motion.y = 0f;
            }

            transform.position += motion;
            return flags;
        }
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();

        public int[] triangles { get; set; } = Array.Empty<int>();
    }
}
