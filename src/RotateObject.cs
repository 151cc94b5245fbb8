/*
 * Rotates the object by a fixed Euler step on every physics tick.
 */
using UnityEngine;

public class RotateObject : MonoBehaviour
{
    [SerializeField]
    private Vector3 _rotationAxis;

    private void FixedUpdate()
    {
        transform.Rotate(_rotationAxis);
    }
}
