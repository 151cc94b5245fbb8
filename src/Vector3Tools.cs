/*
 * Provides static per-axis clamping of a vector and an inverse lerp that projects a point onto the
 * line from a to b.
 */
using UnityEngine;

public class Vector3Tools : MonoBehaviour
{
    public static Vector3 Clamp(Vector3 value, Vector3 Min, Vector3 Max)
    {
        value.x = Mathf.Clamp(value.x, Min.x, Max.x);
        value.y = Mathf.Clamp(value.y, Min.y, Max.y);
        value.z = Mathf.Clamp(value.z, Min.z, Max.z);

        return value;
    }

    public static float InverseLerp(Vector3 a, Vector3 b, Vector3 value)
    {
        Vector3 AB = b - a;
        Vector3 AV = value - a;
        // For a=(0,0,0), b=(2,0,0) and value=(1,5,0), the result is 2/4 = 0.5. Results are not
        // clamped to 0..1, and a equal to b divides by zero.
        return Vector3.Dot(AV, AB) / Vector3.Dot(AB, AB);
    }
}
