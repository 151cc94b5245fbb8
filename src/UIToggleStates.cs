using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

public class UIToggleStates : MonoBehaviour
{
    public Toggle toggle;
    public UnityEvent onToggleOn;
    public UnityEvent onToggleOff;

    /// <summary>
    /// Changes before Start fire nothing, and the direct call below brings the events in line with
    /// the current state.
    /// </summary>
    private void Start()
    {
        // Add a listener to the toggle to execute the custom method on value change
        toggle.onValueChanged.AddListener(OnToggleValueChanged);

        // Initialize with current state
        OnToggleValueChanged(toggle.isOn);
    }

    /// <summary>
    /// Exactly one of the two events fires per change.
    /// </summary>
    private void OnToggleValueChanged(bool isOn)
    {
        if (isOn)
        {
            onToggleOn.Invoke();
        }
        else
        {
            onToggleOff.Invoke();
        }
    }

    private void OnDestroy()
    {
        // Remove the listener when the script is destroyed to avoid memory leaks
        toggle.onValueChanged.RemoveListener(OnToggleValueChanged);
    }
}
