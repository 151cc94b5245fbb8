using Echo.AI;
using UnityEngine;
using UnityEngine.UI;

namespace Echo.My.UI
{
    /// <summary>
    /// Represents a single avatar tile within the avatar selection list.
    /// Each tile corresponds to a specific <see cref="AICharacterType"/> and contains
    /// a thumbnail image and a toggle for selection state. Selection triggers updates
    /// to the connected avatar preview system.
    /// </summary>
    public class AvatarTile : MonoBehaviour
    {
        [Header("Tile Components")]
        [SerializeField] Image _avatarThumbnail;
        [SerializeField] Toggle _toggle;

        [Header("Settings")]
        [SerializeField] int _avatarId;
        [SerializeField] AICharacterType _avatarType;

        public int Id => _avatarId;
        public AICharacterType AvatarType => _avatarType;

        AvatarModelSelectionUIManager _avatarSelectionUIManager;

        /// <summary>
        /// Runs on every enable, so the tile must sit under an AvatarModelSelectionUIManager;
        /// SelectAvatarInPreview relies on the reference found here.
        /// </summary>
        void OnEnable()
        {
            // The UI manager is found in the parents.
            _avatarSelectionUIManager = GetComponentInParent<AvatarModelSelectionUIManager>();
        }

        void OnDisable()
        {
            // Needed to turn off the tile when hiding the model selection UI
            // in case this tile is selected, since the ToggleGroup object
            // property is set on scene load, and can't be called at runtime,
            // so this is a workaround to allow switching between the
            // model tab and the other customization tabs.
            _toggle.SetIsOnWithoutNotify(false);
        }

        /// <summary>
        /// Rotates the avatar preview to the model's location in the preview scene.
        /// </summary>
        public void SelectAvatarInPreview()
        {
            _avatarSelectionUIManager.UpdateAvatarPreview(this);
        }

        /// <summary>
        /// Initializes the AvatarTile UI from the data in the AISystem.
        /// </summary>
        public void Initialize(int id, AICharacterType type, Sprite sprite, ToggleGroup toggleGroup)
        {
            // id must be the tile's index in PreviewModels, since the manager passes it straight
            // to SelectAvatar.
            _avatarId = id;
            _avatarType = type;
            _avatarThumbnail.sprite = sprite;
            _toggle.group = toggleGroup;
        }

        /// <summary>
        /// Turns the tile's toggle on. Returns false if it was already on.
        /// </summary>
        public bool Select()
        {
            // A false result tells callers nothing changed, so any follow-up update is theirs to
            // do.
            if (_toggle.isOn) return false;

            // Within a ToggleGroup, turning this toggle on turns the others off and raises its
            // value-changed event.
            _toggle.isOn = true;
            return true;
        }
    }
}
