using UnityEngine;

public class BillboardObject : MonoBehaviour
{
    public RotationSpace rotationSpace = RotationSpace.Global;
    public WorldAxis axisToRotate = WorldAxis.Y;

    private Transform mainCameraTransform;

    // Start is called before the first frame update
    void Start()
    {
        // Find the main camera in the scene
        if (Camera.main != null)
        {
            mainCameraTransform = Camera.main.transform;
        }
        else
        {
            Debug.LogError("Main camera not found in the scene!");
        }
    }

    // Update is called once per frame
    void Update()
    {
        if (mainCameraTransform != null)
        {
            // Calculate the direction from the object to the camera
            Vector3 directionToCamera = mainCameraTransform.position - transform.position;

            // Enable or disable specific axis rotations
            switch (axisToRotate)
            {
                case WorldAxis.X:
                    directionToCamera.x = 0; // Prevent rotation on the x-axis
                    break;
                case WorldAxis.Y:
                    directionToCamera.y = 0; // Prevent rotation on the y-axis
                    break;
                case WorldAxis.Z:
                    directionToCamera.z = 0; // Prevent rotation on the z-axis
                    break;
            }

            // Apply the rotation only if there is a direction to look in
            if (directionToCamera != Vector3.zero)
            {
                Quaternion lookRotation;
                if (rotationSpace == RotationSpace.Global)
                {
                    // Create a rotation that looks in the direction of the camera relative to global space
                    lookRotation = Quaternion.LookRotation(directionToCamera);
                }
                else // Local space rotation
                {
                    // Create a rotation that looks in the direction of the camera relative to the object's up vector
                    lookRotation = Quaternion.LookRotation(directionToCamera, transform.up);
                }

                // Apply the rotation to the object
                if (rotationSpace == RotationSpace.Global)
                {
                    transform.rotation = lookRotation;
                }
                else // Local space rotation
                {
                    transform.localRotation = transform.parent != null ? Quaternion.Inverse(transform.parent.rotation) * lookRotation : lookRotation;
                }
            }
        }
    }
}
