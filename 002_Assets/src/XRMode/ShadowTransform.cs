using UnityEngine;

public class ShadowTransform : MonoBehaviour
{
    [SerializeField]
    private Transform _objectToFollow;
    [SerializeField]
    private Vector3 _shadowOffset;

    private void LateUpdate()
    {
        if (_objectToFollow != null)
        {
            transform.position = new Vector3(_objectToFollow.position.x + _shadowOffset.x, transform.position.y + _shadowOffset.y,_objectToFollow.position.z + _shadowOffset.z);
            transform.eulerAngles = new Vector3(transform.eulerAngles.x, transform.eulerAngles.y, _objectToFollow.eulerAngles.z);
        }
    }
}
