using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Echo.Create.UI
{
    /// <summary>
    /// A library row of something that can be placed in the scenario: its title and a thumbnail to drag onto the node editor.
    /// </summary>
    public class DraggableLibraryListEntry : LibraryListEntry
    {
        [Header("Entry Components")]
        [SerializeField] private TMP_Text _title;
        [SerializeField] private RawImage _thumbnail;
        [SerializeField] private DraggableThumbnail _draggableThumbnail;
        [SerializeField] private Toggle _toggle;

        public CreateDataEntry EntryData { get; private set; }

        public bool Selected
        {
            set => _toggle.isOn = value;
        }

        public void SetTileData(CreateDataEntry entry)
        {
            EntryData = entry;
            _title.text = entry.title;
            _thumbnail.texture = entry.thumbnail;
            _draggableThumbnail.DataEntry = entry;
        }
    }
}
