using System;
using System.IO;
using Echo.Shared;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace Echo
{
    /// <summary>
    /// The popup shown after a media file was picked for the AI character: the image to add with a title and
    /// description to fill in, or why the file cannot be added.
    /// </summary>
    public class AICharacterMediaPopup : MonoBehaviour
    {
        [Header("Components")]
        [SerializeField] private GameObject _previewContent;
        [SerializeField] private Image _preview;
        [SerializeField] private TMP_InputField _titleInputField;
        [SerializeField] private TMP_InputField _descriptionInputField;
        [SerializeField] private GameObject _errorContent;
        [SerializeField] private TMP_Text _errorText;
        [SerializeField] private GameObject _confirmButton;

        /// <summary>Raised once when the user confirms the media; cleared whenever the popup opens.</summary>
        public event Action onButtonConfirm;

        public Sprite MediaSprite { get; private set; }
        public string MediaTitle => _titleInputField.text;
        public string MediaDescription => _descriptionInputField.text;

        /// <summary>The name of the file the popup was opened with.</summary>
        public string MediaNameOpenedWith { get; private set; }

        public void OpenFromError(LocalizedString message)
        {
            onButtonConfirm = null;
            _previewContent.SetActive(false);
            _confirmButton.SetActive(false);
            _errorContent.SetActive(true);
            LocalizationUtility.SetLocalizedString(_errorText, message);
            gameObject.SetActive(true);
        }

        public void OpenFromSuccess(string fileName, Texture2D texture)
        {
            onButtonConfirm = null;
            MediaNameOpenedWith = fileName;
            MediaSprite = texture.TextureToSprite();

            _preview.sprite = MediaSprite;
            _titleInputField.SetTextWithoutNotify(Path.GetFileNameWithoutExtension(fileName));
            _descriptionInputField.SetTextWithoutNotify(string.Empty);

            _errorContent.SetActive(false);
            _previewContent.SetActive(true);
            _confirmButton.SetActive(true);
            gameObject.SetActive(true);
        }

        public void Confirm()
        {
            Action confirmed = onButtonConfirm;
            onButtonConfirm = null;
            gameObject.SetActive(false);
            confirmed?.Invoke();
        }

        public void Cancel()
        {
            onButtonConfirm = null;
            gameObject.SetActive(false);
        }
    }
}
