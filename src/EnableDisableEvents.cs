/*
 * Raises one inspector-set UnityEvent when the component is enabled and another when it is
 * disabled.
 */
using UnityEngine;
using UnityEngine.Events;

public class EnableDisableEvents : MonoBehaviour
{
    [SerializeField]
    private UnityEvent _onEnableEvent;

    [SerializeField]
    private UnityEvent _onDisableEvent;

    private void OnEnable()
    {
        _onEnableEvent.Invoke();
    }

    private void OnDisable()
    {
        _onDisableEvent.Invoke();
    }
}
