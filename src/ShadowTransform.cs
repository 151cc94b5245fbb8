/*
 * Each late update, moves this object to the target's x and z plus an offset while keeping its own
 * starting height plus the y offset. It also copies the target's z rotation.
 */
using UnityEngine;

public class ShadowTransform : MonoBehaviour
{
    [SerializeField]
    private Transform _objectToFollow;
    [SerializeField]
    private Vector3 _shadowOffset;

    private float _baseY;

    private void Awake()
    {
        _baseY = transform.position.y;
    }

    private void LateUpdate()
    {
        if (_objectToFollow != null)
        {
            transform.position = new Vector3(_objectToFollow.position.x + _shadowOffset.x, _baseY + _shadowOffset.y,_objectToFollow.position.z + _shadowOffset.z);
            transform.eulerAngles = new Vector3(transform.eulerAngles.x, transform.eulerAngles.y, _objectToFollow.eulerAngles.z);
        }
    }
}
