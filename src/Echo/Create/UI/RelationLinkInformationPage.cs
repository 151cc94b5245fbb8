/*
 * Shows and edits the title of the relation link selected in the node editor. Initialize must run
 * first: it stores the selected entry and fills the input field from the builder's stored title,
 * falling back to the entry's own title when the stored one is empty. SaveTitle writes a changed
 * title to the builder and the node, RestoreTitle reloads the stored title, and disabling the page
 * while the field is editable resets it to the stored title and the non-editing buttons.
 */
using Echo.Scenario;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Echo.Create.UI
{
    public class RelationLinkInformationPage : MonoBehaviour
    {
        [Header("UI References")]
        [SerializeField] Toggle _relationEditorToggle;
        [SerializeField] GameObject _editTitleButton;
        [SerializeField] GameObject _saveTitleButton;
        [SerializeField] GameObject _discardTitleButton;
        [SerializeField] TMP_InputField _titleInputField;

        [Header("Manager References")]
        [SerializeField] ScenarioEditorUIManager _manager;
        
        RelationLinkDataEntry _entry;

        void OnDisable()
        {
            if (_titleInputField.interactable)
            {
                ResetTitleInputField();
            }
        }

        public void Initialize()
        {
            CreateDataEntry dataEntry = _manager.NodeEditor.SelectedNode.DataEntry;
            InitializeHeader(dataEntry);
        }

        void InitializeHeader(CreateDataEntry dataEntry)
        {
            // On a wrong entry type the error is logged and _entry keeps its previous value.
            if (dataEntry is not RelationLinkDataEntry entry)
            {
                Debug.LogError("Data for relation link information page was not of type RelationLinkDataEntry. Something is wrong.");
                return;
            }

            _entry = entry;
            RelationLinkCreationData data = _manager.NodeEditor.builder.GetRelationLink(_entry.data.spiderIdentifier);
            string title = data.spiderContent.title;
            string entryTitle = string.IsNullOrEmpty(title) ? dataEntry.title : title;
            _titleInputField.SetTextWithoutNotify(entryTitle);
        }
        
        public void ResetInterface()
        {
            _relationEditorToggle.isOn = false;
        }

        public void SaveTitle()
        {
            string newTitle = _titleInputField.text;
            CreateNodeEditor nodeEditor = _manager.NodeEditor;
            CreateScenarioBuilder scenarioBuilder = nodeEditor.builder;
            string oldTitle = scenarioBuilder.GetRelationLink(_entry.data.spiderIdentifier).spiderContent.title;

            // An unchanged title writes nothing and leaves the node untouched.
            if (newTitle == oldTitle)
            {
                return;
            }
            
            // Update scenario data.
            scenarioBuilder.UpdateRelationLinkName(_entry.data.spiderIdentifier, newTitle);
            
            // Update title on node.
            CreateRelationLinkNode node = (CreateRelationLinkNode)nodeEditor.SelectedNode;
            node.SetThumbnailDisplayBasedOnTitle(newTitle);

            // Update interface title.
            if (string.IsNullOrEmpty(newTitle))
            {
                _titleInputField.SetTextWithoutNotify(_entry.title);
            }
        }

        public void RestoreTitle()
        {
            string title = _manager.NodeEditor.builder.GetRelationLink(_entry.data.spiderIdentifier).spiderContent.title;
            if (string.IsNullOrEmpty(title))
            {
                _titleInputField.SetTextWithoutNotify(_entry.title);
            }
            else
            {
                _titleInputField.SetTextWithoutNotify(title);
            }
        }

        /// <summary>
        /// Returns to the non-editing state: stored title restored, only the edit button shown, and
        /// the field locked.
        /// </summary>
        void ResetTitleInputField()
        {
            RestoreTitle();
            _editTitleButton.SetActive(true);
            _saveTitleButton.SetActive(false);
            _discardTitleButton.SetActive(false);
            _titleInputField.interactable = false;
        }
    }
}
