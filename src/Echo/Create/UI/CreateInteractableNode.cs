/*
 * Represents a scenario interactable as a node in the editor, showing its title and thumbnail.
 * Removal is refused while the interactable takes part in any relation from the scenario builder;
 * in that case a popup explains why, and only otherwise does the base removal run.
 */
using Echo.Scenario;
using Echo.Shared;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace Echo.Create.UI
{
    public class CreateInteractableNode : CreateNodeBase
    {
        [Header("Interactable UI")]
        [SerializeField] private TMP_Text _header;
        [SerializeField] private Image _thumbnail;

        [Header("Localization Strings")]
        [SerializeField] private LocalizedString _popupRemoveTitle;
        [SerializeField] private LocalizedString _popupRemoveText;
        [SerializeField] private LocalizedString _pendingRelationsTitle;
        [SerializeField] private LocalizedString _pendingRelationsText;

        /// <summary>
        /// Supplies this node type's texts to the base class's removal popup.
        /// </summary>
        protected override LocalizedString RemovalPopupTitle => _popupRemoveTitle;
        protected override LocalizedString RemovalPopupText => _popupRemoveText;

        public override void Initialize(CreateDataEntry entry, ScenarioEditorUIManager manager)
        {
            base.Initialize(entry, manager);
            _header.text = entry.title;
            SetThumbnailImage(entry.thumbnail);
        }

        public override void RemoveNode()
        {
            RelationData[] relations = ScenarioEditorUIManager.NodeEditor.builder.GetRelationData();
            // The length check skips the scan when no relations exist. When the interactable is in
            // a relation, removal is blocked even if no popup is available to show.
            if (relations.Length != 0 && IsPartOfAnyRelation(relations))
            {
                Popup popup = _createMenuManager.defaultPopup;
                if (popup != null)
                {
                    popup.OpenWithLocalizedText(_pendingRelationsTitle, _pendingRelationsText, false);
                }
                return;
            }

            base.RemoveNode();
        }

        /// <summary>
        /// Linear scan that stops at the first relation involving this node's interactable
        /// identifier. An empty array returns false.
        /// </summary>
        private bool IsPartOfAnyRelation(RelationData[] relations)
        {
            for (int i = 0; i < relations.Length; i++)
            {
                if (ScenarioUtility.IsInteractablePartOfRelation(relations[i], DataEntry.Identifier))
                {
                    return true;
                }
            }

            return false;
        }

        private void SetThumbnailImage(Texture2D texture)
        {
            Sprite sprite = TextureUtility.TextureToSprite(texture);
            _thumbnail.sprite = sprite;
        }
    }
}
