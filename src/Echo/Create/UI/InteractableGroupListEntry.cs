using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Echo.Create.UI
{
    /// <summary>
    /// A library row of a group of interactables; clicking it opens the group in the library browser.
    /// </summary>
    public class InteractableGroupListEntry : MonoBehaviour
    {
        [Header("Entry Components")]
        [SerializeField] private TMP_Text _title;
        [SerializeField] private GameObject _folderIcon;
        [SerializeField] private Button _button;

        public InteractableGroupEntry EntryData { get; private set; }

        private void OnEnable()
        {
            _button.onClick.AddListener(OpenGroup);
        }

        private void OnDisable()
        {
            _button.onClick.RemoveListener(OpenGroup);
        }

        public void SetEntryData(InteractableGroupEntry entry)
        {
            EntryData = entry;
            _title.text = entry.name;
            _folderIcon.SetActive(entry.isFolder);
        }

        private void OpenGroup()
        {
            GetComponentInParent<CreateLibraryBrowser>().NavigateToGroup(EntryData.data.id);
        }
    }
}
