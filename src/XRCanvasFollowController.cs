/*
 * Each frame, eases this object toward the left controller's position and rotation. The share of
 * the gap closed per frame is followSpeed times the frame time.
 */
using UnityEngine;

public class XRCanvasFollowController : MonoBehaviour
{
    [SerializeField]
    private Transform leftController;
    [SerializeField]
    private float followSpeed = 10f;

    void Update()
    {
        if (leftController != null)
        {
            transform.position = Vector3.Lerp(transform.position, leftController.position, Time.deltaTime * followSpeed);
            transform.rotation = Quaternion.Slerp(transform.rotation, leftController.rotation, Time.deltaTime * followSpeed);
        }
    }
}
