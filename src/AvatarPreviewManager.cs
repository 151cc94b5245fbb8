/*
 * Spawns a preview instance for each configured avatar model under one origin, shows one instance
 * at a time and drives the preview camera. Start reads preview settings from the shared AI system
 * and gives each prefab a lip-sync audio processor and an animation component tied to the camera.
 * SelectAvatar activates the chosen instance, sets the zoom heights from its character
 * configuration, then resets the camera. The zoom level, 0 to 1, lerps camera distance and height
 * within the ranges that the current field-of-view mode copied in.
 */
using UnityEngine;
using Echo;
using Echo.Shared.Settings;

public class AvatarPreviewManager : MonoBehaviour
{
    #region Private Classes
    /// <summary>
    /// Pairs a spawned instance with its character type, so selection can look up that character's
    /// configuration.
    /// </summary>
    private struct AvatarPreview
    {
        public GameObject instance;
        public Echo.AI.AICharacterType type;
    }
    #endregion

    #region Fields
    [Header("Camera")]
    [SerializeField]
    private GameObject _avatarCameraOrigin;
    [SerializeField]
    private Camera _avatarCamera;

    [Header("Character Models")]
    [SerializeField]
    private GameObject _avatarModelsOrigin;

    [Header("Settings")]
    [Range(0, 1)]
    [SerializeField]
    private float _currentZoomLevel = 1;
    [Space]
    [SerializeField]
    private Vector2 _dynamicZoomDistanceRange = new Vector2(0.5f, 2);
    /// <summary>
    /// SelectAvatar replaces X with the selected character's height and keeps Y.
    /// </summary>
    [SerializeField]
    private Vector2 _dynamicZoomHeightRange = new Vector2(0.5f, 0);
    [Space]
    [SerializeField]
    private float _closeupZoomDistance = 0.5f;
    [SerializeField]
    private float _closeupZoomHeight = 0.5f;
    [Space]
    [SerializeField]
    private int _cameraFovAvatar = 60;
    [SerializeField]
    private int _cameraFovEnvironment = 90;
    [SerializeField]
    private int _cameraFovCombined = 60;

    [HideInInspector]
    public int currentAvatarId;

    /// <summary>
    /// These working ranges feed SetZoomLevel and are written by SetCameraFovMode and SelectAvatar.
    /// </summary>
    private Vector2 _currentZoomDistanceRange;
    private Vector2 _currentZoomHeightRange;
    private CameraFovModes _currentCameraFovMode;

    private AvatarPreview[] _previews;
    #endregion

    #region Lifecycle
    /// <summary>
    /// The mode is applied before the reset so the reset positions the camera within that mode's
    /// ranges.
    /// </summary>
    private void OnEnable()
    {
        SetCameraFovMode(_currentCameraFovMode);
        ResetAvatarPreview();
    }

    private void Start()
    {
        // The cast throws if the shared settings are not AvatarPreviewSettings.
        var systemsIndex = EchoApp.GetSharedSystem<AISystem>(false);
        InstantiateAvatarPreviewModels((AvatarPreviewSettings)systemsIndex.CharacterPreviewSettings);
    }

    private void InstantiateAvatarPreviewModels(AvatarPreviewSettings settings)
    {
        Debug.Log($"Avatar settings received with {settings.PreviewModels.Length} models. Instantiating previews...");

        var models = settings.PreviewModels;
        // Array order follows the settings, and these indices are what SelectAvatar and
        // StartPreview take.
        _previews = new AvatarPreview[models.Length];
        for (int i = 0; i < models.Length; i++)
        {
            AvatarPreviewModel model = models[i];

            GameObject instance = Instantiate(model.prefab, _avatarModelsOrigin.transform);
            instance.AddComponent<SalsaCustomAudioProcessor>();

            var addedComponent = instance.AddComponent<AvatarPreviewAnimation>();
            addedComponent.Setup(_avatarCamera.transform, model.controller);
            _previews[i] = new AvatarPreview() { instance = instance, type = model.type };
        }
    }
    #endregion Lifecycle

    #region Public API
    /// <summary>
    /// Reapplies the clamped zoom in the editor whenever inspector values change.
    /// </summary>
    private void OnValidate()
    {
        SetZoomLevel(_currentZoomLevel);
    }

    public void EnableAvatar() => _avatarModelsOrigin.SetActive(true);

    public void DisableAvatar() => _avatarModelsOrigin.SetActive(false);

    public void SelectAvatar(int index)
    {
        for (int i = 0; i < _previews.Length; i++)
        {
            // An out-of-range index hides every instance, yet currentAvatarId still takes that
            // index.
            _previews[i].instance.SetActive(i == index);

            if (i == index)
            {
                Echo.AI.AICharacterType character = _previews[i].type;
                Echo.AI.AICharacterConfiguration configuration = EchoCreate.ai.CharacterSettings.GetConfiguration(character);

                _previews[i].instance.transform.localPosition = Vector3.zero;
                _previews[i].instance.transform.localRotation = Quaternion.identity;

                // The current height range is replaced here whatever the active mode is.
                _dynamicZoomHeightRange = new Vector2(configuration.height, _dynamicZoomHeightRange.y);
                _currentZoomHeightRange = _dynamicZoomHeightRange;
                // Stored relative to the camera origin's local height: eye height 1.6 with origin
                // at 1.0 gives 0.6.
                _closeupZoomHeight = configuration.eyeHeight - _avatarCameraOrigin.transform.localPosition.y;
            }
        }

        currentAvatarId = index;
        ResetAvatarPreview();
    }

    public void RotateAvatarPreview(float amount)
    {
        var euler = _avatarCameraOrigin.transform.localEulerAngles;
        _avatarCameraOrigin.transform.Rotate(euler.x, -amount, euler.z, Space.Self);
    }

    public void ZoomAvatarPreview(float amount)
    {
        // A positive amount moves the level toward 0: from 1, an amount of 0.3 gives 0.7 and, with
        // the default range, distance 0.5 + 1.5 × 0.7 = 1.55.
        _currentZoomLevel -= amount;
        SetZoomLevel(_currentZoomLevel);
    }

    private void SetZoomLevel(float level)
    {
        _currentZoomLevel = level;
        _currentZoomLevel = Mathf.Clamp01(_currentZoomLevel);

        var cameraTransform = _avatarCamera.transform;
        var localPosition = cameraTransform.localPosition;
        float distance = Mathf.Lerp(_currentZoomDistanceRange.x, _currentZoomDistanceRange.y, _currentZoomLevel);
        float height = Mathf.Lerp(_currentZoomHeightRange.x, _currentZoomHeightRange.y, _currentZoomLevel);

        // The camera's X is kept, height goes to Y and distance to Z.
        cameraTransform.localPosition = new Vector3(localPosition.x, height, distance);
    }

    public void SetCameraFovMode(CameraFovModes mode)
    {
        _currentCameraFovMode = mode;

        switch (mode)
        {
            case CameraFovModes.avatar:
                _avatarCamera.fieldOfView = _cameraFovAvatar;
                _currentZoomDistanceRange = _dynamicZoomDistanceRange;
                _currentZoomHeightRange = _dynamicZoomHeightRange;
                break;

            // Environment mode leaves the zoom ranges as they were.
            case CameraFovModes.environment:
                _avatarCamera.fieldOfView = _cameraFovEnvironment;
                break;

            case CameraFovModes.combined:
                _avatarCamera.fieldOfView = _cameraFovCombined;

                _currentZoomDistanceRange = Vector2.one * _closeupZoomDistance;
                _currentZoomHeightRange = Vector2.one * _closeupZoomHeight;
                break;
        }
    }

    public void StartPreview(int index, AudioClip clip, string voiceIdentifier)
    {
        // Indices outside the spawned previews are ignored.
        if (!(index >= 0 && index < _previews.Length)) return;

        var addedComponent = _previews[index].instance.GetComponent<AvatarPreviewAnimation>();
        addedComponent.Play(clip, voiceIdentifier);
    }

    /// <summary>
    /// Plays on the most recently selected avatar.
    /// </summary>
    public void StartPreview(AudioClip clip, string voiceIdentifier) => StartPreview(currentAvatarId, clip, voiceIdentifier);

    public void ResetAvatarPreview()
    {
        // Level 1 places the camera at the Y end of both ranges.
        SetZoomLevel(1);
        _avatarCameraOrigin.transform.rotation = Quaternion.identity;
    }
    #endregion Public API

    #region Backing Data
    public enum CameraFovModes
    {
        avatar,
        environment,
        combined
    }
    #endregion Backing Data
}
