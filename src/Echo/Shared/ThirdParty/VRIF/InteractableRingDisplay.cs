using UnityEngine;

namespace Echo.Shared.ThirdParty.VRIF
{
    /// <summary>
    /// Shows a ring at an interactable: one while a hand is at it, another while the hand interacts with it.
    /// </summary>
    public class InteractableRingDisplay : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private GameObject _selectionRing;
        [SerializeField] private GameObject _interactionRing;

        public void Select(bool value)
        {
            _selectionRing.SetActive(value);

            if (!value)
            {
                Interact(false);
            }
        }

        public void Interact(bool value)
        {
            _interactionRing.SetActive(value);
        }
    }
}
