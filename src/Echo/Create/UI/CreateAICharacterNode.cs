/*
 * Displays one AI character entry as a scenario editor node. Initialize fills the header and
 * thumbnail from the entry and listens for renames. The base class shows the removal popup with
 * the two localized strings, and OnBeforeRemoval asks for the character's loaded OpenAI assistant
 * to be deleted if one exists.
 */
using Cysharp.Threading.Tasks;
using Echo.Shared;
using OpenAI.Assistants;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace Echo.Create.UI
{
    public class CreateAICharacterNode : CreateNodeBase
    {
        [Header("Interactable UI")]
        [SerializeField] private TMP_Text _header;
        [SerializeField] private Image _thumbnail;

        [Header("Localization Strings")]
        [SerializeField] private LocalizedString _popupRemoveTitle;
        [SerializeField] private LocalizedString _popupRemoveText;
    
        public const int MAX_NODE_COUNT = 3;

        protected override LocalizedString RemovalPopupTitle => _popupRemoveTitle;
        protected override LocalizedString RemovalPopupText => _popupRemoveText;
    
        public override void Initialize(CreateDataEntry entry, ScenarioEditorUIManager manager)
        {
            base.Initialize(entry, manager);
        
            SetHeaderText(entry.title);
            SetThumbnailImage(entry.thumbnail);
        
            // Subscribe only after the first SetHeaderText call. The entry raises TitleChanged
            // only when its previous title was non-empty, so the initial title has to be written
            // here directly.
            entry.TitleChanged += SetHeaderText;
        }

        private void SetHeaderText(string text)
        {
            _header.text = text;
        }
    
        private void SetThumbnailImage(Texture2D texture)
        {
            var sprite = texture.TextureToSprite();
            _thumbnail.sprite = sprite;
        }

        protected override void OnBeforeRemoval()
        {
            // Delete the OpenAI assistant
            var assistant = EchoCreate.ai.GetLoadedAssistantByCharacterId(DataEntry.Identifier);
            if (assistant == null)
                return;
        
            EchoCreate.ai.DeleteAssistantAsync(assistant.Id);
        }
    }
}
