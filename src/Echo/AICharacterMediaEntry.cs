using Echo.Scenario;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Echo
{
    /// <summary>
    /// An illustration of the AI character in the media list of the wizard's knowledge page: selecting it previews
    /// the illustration, its delete button removes it.
    /// </summary>
    public class AICharacterMediaEntry : MonoBehaviour
    {
        [Header("Entry Components")]
        public Toggle toggle;
        [SerializeField] private TMP_Text _title;
        [SerializeField] private Image _thumbnail;
        [SerializeField] private Button _deleteButton;

        public AICharacterIllustration Data { get; private set; }

        /// <summary>
        /// The illustration's image once it is known: opened from a file, or downloaded from its url.
        /// </summary>
        public Optional<Sprite> MediaSprite { get; private set; }

        private void OnEnable()
        {
            toggle.onValueChanged.AddListener(OnToggled);
            _deleteButton.onClick.AddListener(OnDeleteButtonClicked);
        }

        private void OnDisable()
        {
            toggle.onValueChanged.RemoveListener(OnToggled);
            _deleteButton.onClick.RemoveListener(OnDeleteButtonClicked);
        }

        /// <param name="sprite">The illustration's image, or null when it still has to be downloaded.</param>
        public void SetEntryData(AICharacterIllustration illustration, Sprite sprite, ToggleGroup toggleGroup)
        {
            toggle.group = toggleGroup;
            toggle.SetIsOnWithoutNotify(false);
            UpdateData(illustration);

            if (sprite != null)
            {
                SetSprite(sprite);
            }
            else
            {
                MediaSprite = Optional<Sprite>.None();
                _thumbnail.sprite = null;
            }
        }

        public void UpdateData(AICharacterIllustration illustration)
        {
            Data = illustration;
            _title.text = illustration.title;
        }

        public void SetSprite(Sprite sprite)
        {
            MediaSprite = sprite;
            _thumbnail.sprite = sprite;
        }

        private void OnToggled(bool selected)
        {
            AvatarKnowledgeUIManager knowledgePage = GetComponentInParent<AvatarKnowledgeUIManager>();
            if (selected)
            {
                knowledgePage.SelectMediaFile(this);
            }
            else
            {
                knowledgePage.DeselectMediaFile();
            }
        }

        private void OnDeleteButtonClicked()
        {
            GetComponentInParent<AvatarKnowledgeUIManager>().DeleteMediaFile(this);
        }
    }
}
