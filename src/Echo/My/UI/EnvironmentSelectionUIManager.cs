using System.Collections;
using Echo.Create;
using Echo.Create.UI;
using Echo.Scenario;
using Echo.Shared;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Echo.My.UI
{
    /// <summary>
    /// Manages the lifecycle and runtime state of the environment selection UI within the Conversational Scenario Wizard.
    ///
    /// Responsibilities:
    /// - Loads environment data and instantiates <see cref="EnvironmentTile"/> UI elements dynamically.
    /// - Forwards selection changes between the UI and the <see cref="EnvironmentPreviewManager"/> 3D/2D preview.
    /// - Handles updating associated UI components (e.g., title, description, preview) in response to environment selection events.
    /// - Coordinates wizard mode behavior (create vs. edit) by initializing default or existing environment selections.
    /// - Coordinates where and when to save the selected environment model's data in the prompt data in the WizardController at the end of the CreateScenario Wizard.
    /// </summary>
    public class EnvironmentSelectionUIManager : MonoBehaviour
    {
        [Header("Manager Components")]
        [SerializeField] ConversationalScenarioWizard _wizard;
        [SerializeField] AvatarPreviewManager _avatarPreview;
        [SerializeField] EnvironmentPreviewManager _environmentPreview;
        [SerializeField] EnvironmentList _environmentList;

        [Header("Environment Information")]
        [SerializeField] TMP_Text _environmentTitle;
        [SerializeField] TMP_Text _environmentDescription;

        [Header("Summary Options")]
        [SerializeField] GameObject[] _environmentVersionSummaryObjects;

        [Header("Environment Version")]
        [SerializeField] TMP_Dropdown _versionDropdown;

        bool _canSelectEnvironment = false;

        Optional<EnvironmentTile> _selectedTile;

        void Awake()
        {
            LoadEnvironmentData();
        }

        void OnEnable()
        {
            _avatarPreview.DisableAvatar();
            _avatarPreview.SetCameraFovMode(AvatarPreviewManager.CameraFovModes.environment);
            _avatarPreview.ResetAvatarPreview();

            // The avatar was loaded in the background since there's no model selection step,
            // so that another "loading" wasn't added to the user experience, but when we are
            // on this page we can restore the environment to the selected one on EnvironmentPreviewManager.Awake.
            _environmentPreview.RestoreSelectedEnvironment();

            StartCoroutine(InitializeFromWizardModeRoutine());
        }

        void OnDisable()
        {
            _selectedTile = Optional<EnvironmentTile>.None();
        }

        /// <summary>
        /// Handles environment selection from a <see cref="EnvironmentTile"/> component.
        /// This method sets the selected environment and updates the UI and preview in tandem.
        /// </summary>
        public void SelectEnvironment(EnvironmentTile tile)
        {
            if (!_canSelectEnvironment) return;

            _selectedTile = tile;

            var data = tile.Data;

            _environmentPreview.SelectEnvironment(data.modelIdentifier);
            _avatarPreview.ResetAvatarPreview();
            _wizard.UpdateModelIdentifier(data.modelIdentifier);

            SetEnvironmentTitle(data.modelContent.title);
            SetEnvironmentDescription(data.modelContent.description);
        }

        /// <summary>
        /// Pulls the finalized list of environment models from EnvironmentManager while clearing the other data.
        /// This prevents the list from containing a duplicate list, or one shared with the main menu's environment preview window.
        /// </summary>
        void LoadEnvironmentData()
        {
            ModelData[] envModels = EchoCreate.models.GetLoadedModels();
            _environmentList.LoadTilesFromData(envModels);
        }

        /// <summary>
        /// Initializes the environment selection UI based on the current wizard mode (Create vs. Edit).
        /// </summary>
        IEnumerator InitializeFromWizardModeRoutine()
        {
            // Need to allow one frame for other components and elements such as prompt text to initialize.
            yield return null;

            _canSelectEnvironment = true;

            switch (_wizard.GetWizardModeForPage(gameObject))
            {
                case ScenarioWizardMode.CREATE:
                    // New scenario: autoselect the first environment tile.
                    var tile = _environmentList.GetDefaultTile();
                    if(!tile.Select()) SelectEnvironment(tile);

                    SetDefaultVersionDropdownState(tile.Data);
                    break;

                case ScenarioWizardMode.EDIT:
                    var modelIdentifier = _wizard.ScenarioData.modelIdentifier;

                    // Edit mode: select the tile that matches a model already used by the scenario content.
                    var matchingTile = _environmentList.GetTileForModel(modelIdentifier);

                    if (matchingTile == null)
                    {
                        Debug.LogError($"No environment tile found for model with id {modelIdentifier}");
                        yield break;
                    }

                    if (!matchingTile.Select()) SelectEnvironment(matchingTile);
                    SetVersionDropdownState(matchingTile.Data);
                    break;
            }
        }

        /// <summary>
        /// Updates the thumbnail image shown during environment selection to reflect the chosen dropdown option.
        ///
        /// - For major view toggling, only one <see cref="GameObject"/> in <see cref="_environmentVersionSummaryObjects"/>
        ///   will be active at a time.
        /// - Index 0 represents the first GameObject (e.g., Empty environment thumbnail).
        /// - Index 1 represents the second GameObject (e.g., Empty environment info panel).
        /// </summary>
        /// <param name="newIndex">The newly selected dropdown index.</param>
        public void OnEnvironmentVersionChanged(int newIndex)
        {
                SetEnvironmentVersionSummaryFromDropdownIndex(newIndex);
                SetModelIdentifierFromDropdownIndex(newIndex);
        }

        /// <summary>
        /// Updates the UI visibility of environment summary objects based on the selected dropdown index.
        /// This allows only one environment summary view to display, even if multiple views are available.
        /// </summary>
        /// <param name="index"></param>
        void SetEnvironmentVersionSummaryFromDropdownIndex(int index)
        {
            for (var i = 0; i < _environmentVersionSummaryObjects.Length; i++)
            {
                _environmentVersionSummaryObjects[i].SetActive(i == index);
            }
        }

        /// <summary>
        /// Changes the environment description in the <see cref="_environmentDescription"/> <see cref="TMP_Text"/> element if it isn't null.
        /// </summary>
        /// <param name="description"></param>
        void SetEnvironmentDescription(string description)
        {
            _environmentDescription.text = description ?? string.Empty;
        }

        /// <summary>
        /// Changes the environment title in the <see cref="_environmentTitle"/> <see cref="TMP_Text"/> element if it isn't null.
        /// </summary>
        /// <param name="title"></param>
        void SetEnvironmentTitle(string title)
        {
            _environmentTitle.text = title;
        }

        void SetModelIdentifierFromDropdownIndex(int index)
        {
            if (!_selectedTile.HasValue) return;

            var data = _selectedTile.Value.Data;

            var modelIdentifier =
                index switch
                {
                    0 => data.modelContent.variants[0].modelIdentifier,
                    1 => data.modelIdentifier, // Standard.
                    _ => data.modelIdentifier
                };

            _wizard.UpdateModelIdentifier(modelIdentifier);
        }

        void SetDefaultVersionDropdownState(ModelData data)
        {
            var value = ResolveVersionIndex(data);
            var interactable = ResolveVersionDropdownInteractability(data);

            _versionDropdown.value = value;
            _versionDropdown.interactable = interactable;
        }

        void SetVersionDropdownState(ModelData data)
        {
            int value;
            bool interactable;

            // If a variant scene has already been chosen, then retrieve the base model
            // to determine if the variants are named differently (2D or 360 image)
            if (ModelUtility.TryFindBaseModelOfVariant(
                    EchoCreate.models.GetLoadedModels(),
                    data,
                    out ModelData baseModel)
            )
            {
                value = ResolveVersionIndex(data);
                interactable = ResolveVersionDropdownInteractability(baseModel);
            }
            else
            {
                value = ResolveVersionIndex(data);
                interactable = ResolveVersionDropdownInteractability(data);
            }

            _versionDropdown.value = value;
            _versionDropdown.interactable = interactable;
        }

        bool ResolveVersionDropdownInteractability(ModelData model)
        {
            if (model.Is2D()) return false;           // 2D lab model — fixed
            if (!model.HasVariants()) return false;   // no variants — fixed
            return true;                              // all other cases — editable
        }

        int ResolveVersionIndex(ModelData model)
        {
            if (model.Is2D()) return 0;
            return 1;
        }
    }
}
