/*
 * After an initial delay, scales the object every frame by the curve's value at the seconds
 * elapsed, multiplied by the scale it had when Start ran.
 */
using System.Collections;
using UnityEngine;

public class CurveScaleObject : MonoBehaviour
{
    [SerializeField]
    private float _initialDelay;

    [SerializeField]
    private AnimationCurve _curve;

    private Vector3 _startScale;

    private float _timer = 0;

    private IEnumerator Start()
    {
        _startScale = transform.localScale;

        yield return new WaitForSeconds(_initialDelay);
        while (true)
        {
            transform.localScale = _startScale * _curve.Evaluate(_timer);
            _timer += Time.deltaTime;
            yield return new WaitForEndOfFrame();
        }
    }
}
