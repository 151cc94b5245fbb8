using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Echo.Create.UI
{
    /// <summary>
    /// A tile of an interactable of the displayed scenario: its title and thumbnail.
    /// </summary>
    public class InteractableTile : MonoBehaviour
    {
        [SerializeField] private TMP_Text _title;
        [SerializeField] private RawImage _thumbnail;

        public void SetTileData(InteractableTileEntry entry)
        {
            _title.text = entry.scenarioData.interactableContent.title;
            _thumbnail.texture = entry.thumbnail;
        }
    }
}
