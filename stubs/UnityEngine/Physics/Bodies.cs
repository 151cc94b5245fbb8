// Stand-in for UnityEngine's bodies and joints (Rigidbody, ForceMode, HingeJoint, JointLimits): they hold their values; nothing is simulated, so forces move nothing.
namespace UnityEngine
{
    public enum ForceMode
    {
        Force = 0,
        Impulse = 1,
        VelocityChange = 2,
        Acceleration = 5
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }

        /// <summary>Nothing is simulated: the force is accepted and moves nothing.</summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
        }
    }

    public struct JointLimits
    {
        public float min { get; set; }

        public float max { get; set; }
    }

    public class HingeJoint : Component
    {
        public bool useLimits { get; set; }

        public JointLimits limits { get; set; }
    }
}
