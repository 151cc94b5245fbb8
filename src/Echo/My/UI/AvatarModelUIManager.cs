using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Echo.AI;
using Echo.Create;
using Echo.Create.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Echo.My.UI
{
    /// <summary>
    /// Manages the avatar model selection UI within the "Model" customization step.
    /// Handles initializing avatar tiles, updating previews, and synchronizing state with the scenario wizard.
    /// </summary>
    public class AvatarModelSelectionUIManager : MonoBehaviour
    {
        [Header("Manager Components")]
        [SerializeField] ConversationalScenarioWizard _wizard;
        [SerializeField] AvatarPreviewManager _avatarPreview;
        [SerializeField] EnvironmentPreviewManager _environmentPreview;

        [Header("UI Elements")]
        [SerializeField] ToggleGroup _toggleGroup;

        [Header("Project References")]
        [SerializeField] GameObject _avatarTilePrefab;
        [SerializeField] GameObject _emptyAvatarTilePrefab;

        [Header("UI Components")]
        [SerializeField] ScrollRect _avatarScrollView;

        readonly List<AvatarTile> _tiles = new();
        bool _canSelectAvatar = false;

        void Awake()
        {
            var avatarModels =
                EchoApp
                .GetSharedSystem<AISystem>()
                .CharacterPreviewSettings
                .Value
                .PreviewModels;

            // Tile ids are indices into PreviewModels and are passed to SelectAvatar, so tile
            // order must match the preview model order.
            for (var i = 0; i < avatarModels.Length; i++)
            {
                var avatarModel = avatarModels[i];

                var tile =
                    Instantiate(
                        _avatarTilePrefab,
                        _avatarScrollView.content
                    )
                    .GetComponent<AvatarTile>();

                tile.Initialize(
                    id: i,
                    type: avatarModel.type,
                    sprite: avatarModel.icon,
                    toggleGroup: _toggleGroup
                );

                _tiles.Add(tile);
            }

            // Add empty placeholder tiles to keep layout flexibility in grid arrangement.
            var rowCompleter = _tiles.Count % 2;

            // The grid has two columns, so an odd count gets one empty tile: five models give one
            // placeholder, six give none.
            for (var i = 0; i < rowCompleter; i++)
            {
                Instantiate(
                    _emptyAvatarTilePrefab,
                    _avatarScrollView.content
                );
            }
        }

        void OnEnable()
        {
            // The preview is put in avatar mode and reset before the routine starts, so every
            // selection begins from a reset preview.
            _avatarPreview.EnableAvatar();
            _avatarPreview.SetCameraFovMode(AvatarPreviewManager.CameraFovModes.avatar);
            _avatarPreview.ResetAvatarPreview();

            _environmentPreview.ShowDefaultEnvironment();

            StartCoroutine(InitializeFromWizardModeRoutine());
        }

        /// <summary>
        /// Updates both the 3D avatar preview and wizard state to reflect the selected tile.
        /// </summary>
        public void UpdateAvatarPreview(AvatarTile tile)
        {
            // Calls are ignored until InitializeFromWizardModeRoutine has waited one frame after
            // enabling.
            if (!_canSelectAvatar) return;

            _avatarPreview.SelectAvatar(tile.Id);
            _wizard.UpdateCharacterType(tile.AvatarType);
        }

        /// <summary>
        /// Initializes the avatar selection UI based on the current wizard mode (Create vs. Edit).
        /// </summary>
        IEnumerator InitializeFromWizardModeRoutine()
        {
            // Need to allow one frame for other components and elements such as prompt text to initialize.
            yield return null;

            _canSelectAvatar = true;

            switch (_wizard.GetWizardModeForPage(gameObject))
            {
                // Needs at least one preview model; with none, _tiles[0] throws.
                case ScenarioWizardMode.CREATE:
                    // New scenario: autoselect the default avatar (first tile).
                    var tile = _tiles[0];
                    // Select returns false when the toggle is already on, and the preview and
                    // wizard are then updated here so they still follow the first tile.
                    if (!tile.Select()) UpdateAvatarPreview(tile);
                    break;

                case ScenarioWizardMode.EDIT:
                    var content = _wizard.CharacterContent;

                    // Find and select the tile matching the character model used in the existing content.
                    var matchingTile =
                        _tiles.FirstOrDefault(
                            t => t.AvatarType == content.type
                        );

                    // With no matching tile, nothing is selected and the preview stays as reset in
                    // OnEnable.
                    if (matchingTile == null)
                    {
                        Debug.LogError($"No avatar tile found for character type {content.type}");
                        yield break;
                    }

                    matchingTile.Select();
                    // Called whatever Select returned, so the preview and wizard follow this tile
                    // even if its toggle was already on.
                    matchingTile.SelectAvatarInPreview();
                    break;
            }
        }
    }
}
