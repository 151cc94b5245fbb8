using UnityEngine;
using UnityEngine.EventSystems;

namespace Echo.Create.UI
{
    /// <summary>
    /// The thumbnail of a library entry, dragged onto the node editor to place the entry in the scenario.
    /// It follows the pointer while dragged and returns to its place afterwards.
    /// </summary>
    public class DraggableThumbnail : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        private Vector3 _startPosition;

        public CreateDataEntry DataEntry { get; set; }

        public void OnBeginDrag(PointerEventData eventData)
        {
            _startPosition = transform.position;
        }

        public void OnDrag(PointerEventData eventData)
        {
            transform.position = eventData.position;
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            transform.position = _startPosition;
        }
    }
}
