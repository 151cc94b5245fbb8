/*
 * Shows a relation link node in the scenario editor, with a title or, when the title is blank, a
 * thumbnail placeholder. Initialize expects a RelationLinkDataEntry and fills the display from its
 * title. RemoveNode refuses removal while the builder holds any relation data for this node's
 * identifier, showing a warning popup. Otherwise it defers to the base removal, which uses the
 * overridden popup strings.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Localization;

namespace Echo.Create.UI
{
    public class CreateRelationLinkNode : CreateNodeBase
    {
        [Header("Node Components")]
        [SerializeField] TMP_Text _title;
        [SerializeField] GameObject _thumbnail;

        [Header("Localization Strings")]
        [SerializeField] LocalizedString _popupRemoveTitle;
        [SerializeField] LocalizedString _popupRemoveText;
        [SerializeField] LocalizedString _pendingRelationsTitle;
        [SerializeField] LocalizedString _pendingRelationsText;

        protected override LocalizedString RemovalPopupTitle => _popupRemoveTitle;
        protected override LocalizedString RemovalPopupText => _popupRemoveText;


        public override void Initialize(CreateDataEntry entry, ScenarioEditorUIManager manager)
        {
            base.Initialize(entry, manager);

            RelationLinkDataEntry linkEntry = entry as RelationLinkDataEntry;
            // With a wrong entry type, the title and thumbnail keep whatever state they already
            // had.
            if (linkEntry == null)
            {
                Debug.LogError($"Data for relation link node was of type {entry.GetType().Name}. Something is wrong.");
                return;
            }

            SetThumbnailDisplayBasedOnTitle(linkEntry.data.title);
        }


        public override void RemoveNode()
        {
            // Any relation data stored under this node's identifier blocks removal.
            bool hasRelations = ScenarioEditorUIManager.NodeEditor.builder.GetRelationData(DataEntry.Identifier).Length > 0;
            if (hasRelations)
            {
                Popup defaultPopup = _createMenuManager.defaultPopup;
                // Without a default popup, removal is still refused, just silently.
                if (defaultPopup != null)
                {
                    defaultPopup.OpenWithLocalizedText(_pendingRelationsTitle, _pendingRelationsText, false);
                }
                return;
            }
            base.RemoveNode();
        }


        public void SetThumbnailDisplayBasedOnTitle(string title)
        {
            // A null or empty title clears the text and shows the thumbnail; any other title is
            // shown and the thumbnail hidden.
            if (string.IsNullOrEmpty(title))
            {
                _title.text = string.Empty;
                _thumbnail.SetActive(true);
            }
            else
            {
                _title.text = title;
                _thumbnail.SetActive(false);
            }
        }
    }
}
