using UnityEngine;

namespace Echo.Shared.Settings
{
    /// <summary>
    /// The AI character models that the avatar previews show. Loaded from the public content; settings loaded later
    /// add their models after the ones already there.
    /// </summary>
    [CreateAssetMenu(fileName = "AvatarPreviewSettings", menuName = "Echo/Avatar Preview Settings")]
    public class AvatarPreviewSettings : ScriptableObject
    {
        [SerializeField]
        private AvatarPreviewModel[] _previewModels;

        public AvatarPreviewModel[] PreviewModels => _previewModels;

        public void Add(AvatarPreviewSettings settings)
        {
            if (settings._previewModels.Length == 0)
            {
                return;
            }

            int previousCount = _previewModels.Length;
            System.Array.Resize(ref _previewModels, previousCount + settings._previewModels.Length);
            System.Array.Copy(settings._previewModels, 0, _previewModels, previousCount, settings._previewModels.Length);
        }
    }
}
