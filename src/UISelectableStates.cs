using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;

/// <summary>
/// Forwards EventSystem select and deselect on this GameObject to inspector events.
/// </summary>
public class UISelectableStates : MonoBehaviour, ISelectHandler, IDeselectHandler
{
    [SerializeField]
    private Selectable selectable;

    [SerializeField]
    private UnityEvent onSelected;
    [SerializeField]
    private UnityEvent onDeselected;

    public void OnSelect(BaseEventData eventData)
    {
        onSelected.Invoke();
    }

    public void OnDeselect(BaseEventData eventData)
    {
        onDeselected.Invoke();
    }
}
