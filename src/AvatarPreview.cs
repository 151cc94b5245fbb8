/*
 * Drives a preview stage where one of several avatar models is shown and a camera is placed on an
 * origin that can be turned. SelectAvatar turns on one model, reads its height and eye height from
 * the character set, and resets the view. SetCameraFovMode sets the field of view and chooses
 * which distance and height ranges the zoom level moves through. SetZoomLevel reads only those
 * chosen ranges, which is why OnEnable sets the mode before it resets the view. StartPreview plays
 * a voice clip on a model's AvatarPreviewAnimation.
 */
using UnityEngine;
// Manages UI stage for scene/ avatar preview
public class AvatarPreview : MonoBehaviour
{
    [Header("Camera")]
    [SerializeField] private GameObject _avatarCameraOrigin;
    [SerializeField] private Camera _avatarCamera;

    [Header("Character Models")]
    [SerializeField] private GameObject _avatarModelsOrigin;
    [SerializeField] private AvatarPreviewModel[] _avatarPreviewModels;

    [Header("Settings")]
    [Range(0, 1)]
    [SerializeField] private float _currentZoomLevel = 1.0f;

    [Space]
    [SerializeField] private Vector2 _dynamicZoomDistanceRange = new Vector2(0.5f, 2.0f);
    /// <summary>
    /// The x value is the camera height at zoom level 0, and SelectAvatar replaces it with the
    /// selected character's height. The y value is the height at zoom level 1.
    /// </summary>
    [SerializeField] private Vector2 _dynamicZoomHeightRange = new Vector2(0.5f, 0.0f);

    [Space]
    [SerializeField] private float _closeupZoomDistance = 0.5f;
    [SerializeField] private float _closeupZoomHeight = 0.5f;

    [Space]
    [SerializeField] private int _cameraFovAvatar = 60;
    [SerializeField] private int _cameraFovEnvironment = 90;
    [SerializeField] private int _cameraFovCombined = 60;

    /// <summary>
    /// These are the ranges SetZoomLevel actually uses. SetCameraFovMode copies them from the
    /// dynamic or close-up settings, and environment mode leaves them as the previous mode set
    /// them.
    /// </summary>
    private Vector2 _currentZoomDistanceRange;
    private Vector2 _currentZoomHeightRange;

    private CameraFovModes _currentCameraFovMode = CameraFovModes.avatar;

    [SerializeField] private Echo.AI.AICharacterSet _characters;

    [HideInInspector]
    public int currentAvatarId;

    public enum CameraFovModes { avatar, environment, combined };

    private void OnEnable()
    {
        // The mode must be applied first, because ResetAvatarPreview zooms through the ranges that
        // the mode fills in.
        SetCameraFovMode(_currentCameraFovMode);
        ResetAvatarPreview();
    }

    private void OnValidate()
    {
        SetZoomLevel(_currentZoomLevel);
    }

    public void EnableAvatar()
    {
        _avatarModelsOrigin.SetActive(true);
    }

    public void DisableAvatar()
    {
        _avatarModelsOrigin.SetActive(false);
    }

    public void SelectAvatar(int index)
    {
        int count = _avatarPreviewModels.Length;
        for (int i = 0; i < count; i++)
        {
            // Every model except the one at index is deactivated. An out-of-range index hides all
            // models, skips the height update, and still stores the index.
            _avatarPreviewModels[i]._avatarModel.SetActive(i == index);

            if (i == index)
            {
                var type = _avatarPreviewModels[i].type;
                var config = _characters.GetConfiguration(type);
                _avatarPreviewModels[i]._avatarModel.transform.localPosition = Vector3.zero;
                _avatarPreviewModels[i]._avatarModel.transform.localRotation = Quaternion.identity;

                _dynamicZoomHeightRange = new(config.height, _dynamicZoomHeightRange.y);
                _currentZoomHeightRange = _dynamicZoomHeightRange;
                // The eye height is made relative to the camera origin's world y, because the
                // camera is positioned locally under that origin. For example, eye height 1.6 with
                // the origin at 0.1 gives 1.5. This value only takes effect when
                // SetCameraFovMode(combined) runs again.
                _closeupZoomHeight = config.eyeHeight - _avatarCameraOrigin.transform.position.y;
            }
        }

        currentAvatarId = index;
        ResetAvatarPreview();
    }

    public void RotateAvatarPreview(float amount)
    {
        var curRot = _avatarCameraOrigin.transform.localEulerAngles;
        _avatarCameraOrigin.transform.Rotate(curRot.x, -amount, curRot.z, Space.Self);
    }

    public void ZoomAvatarPreview(float amount)
    {
        // Subtracting means a positive amount moves toward level 0, the near end. From level 1, an
        // amount of 0.3 gives 0.7, which is a distance of Lerp(0.5, 2, 0.7) = 1.55 with the
        // default range.
        _currentZoomLevel -= amount;
        SetZoomLevel(_currentZoomLevel);
    }

    private void SetZoomLevel(float level)
    {
        _currentZoomLevel = level;
        // Clamping keeps repeated zoom input inside 0 to 1, so the camera never goes beyond either
        // end of the ranges.
        _currentZoomLevel = Mathf.Clamp01(_currentZoomLevel);

        Vector3 position = _avatarCamera.transform.localPosition;
        // Level 0 takes each range's x and level 1 its y. Only the camera's local y and z change,
        // and x is kept.
        float distanceRangeLevel = Mathf.Lerp(_currentZoomDistanceRange.x, _currentZoomDistanceRange.y, _currentZoomLevel);
        float heightRangeLevel = Mathf.Lerp(_currentZoomHeightRange.x, _currentZoomHeightRange.y, _currentZoomLevel);
        _avatarCamera.transform.localPosition = new Vector3(position.x, heightRangeLevel, distanceRangeLevel);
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

            case CameraFovModes.environment:
                // Environment mode changes only the field of view and keeps whatever zoom ranges
                // were set before.
                _avatarCamera.fieldOfView = _cameraFovEnvironment;
                break;

            case CameraFovModes.combined:
                _avatarCamera.fieldOfView = _cameraFovCombined;
                // Both ends of each range are equal here, so zooming does not move the camera in
                // combined mode.
                _currentZoomDistanceRange = Vector2.one * _closeupZoomDistance;
                _currentZoomHeightRange = Vector2.one * _closeupZoomHeight;
                break;
        }
    }

    public void StartPreview(int index, AudioClip clip, string voiceIdentifier)
    {
        // An index that is out of range is ignored without a message.
        if (index < 0 || index >= _avatarPreviewModels.Length)
            return;

        var animation = _avatarPreviewModels[index]._avatarModel.GetComponent<AvatarPreviewAnimation>();
        animation.Play(clip, voiceIdentifier);
    }

    public void StartPreview(AudioClip clip, string voiceIdentifier)
    {
        StartPreview(currentAvatarId, clip, voiceIdentifier);
    }

    public void ResetAvatarPreview()
    {
        // Level 1 is the far end of the ranges. The origin's world rotation is cleared, which
        // undoes any turning from RotateAvatarPreview.
        SetZoomLevel(1);
        _avatarCameraOrigin.transform.rotation = Quaternion.identity;
    }

    /// <summary>
    /// Returns the index of the first model that is itself active, or 0 when none is.
    /// </summary>
    private int GetIndexFromActiveModel()
    {
        int length = _avatarPreviewModels.Length;
        for (int i = 0; i < length; i++)
        {
            if (_avatarPreviewModels[i]._avatarModel.gameObject.activeSelf)
            {
                return i;
            }
        }
        return 0;
    }
}
