using TMPro;
using UnityEngine;

namespace Echo.Create.UI
{
    /// <summary>
    /// How an input field accepts text: a built-in content type, or a custom validator.
    /// </summary>
    public struct InputFieldConfiguration
    {
        public TMP_InputField.ContentType contentType;
        public TMP_InputField.CharacterValidation charactervalidation;
        public TMP_InputValidator customValidator;

        public bool IsCustom => contentType == TMP_InputField.ContentType.Custom;

        public static InputFieldConfiguration CreateBasic(TMP_InputField.ContentType contentType)
        {
            return new InputFieldConfiguration
            {
                contentType = contentType,
                charactervalidation = TMP_InputField.CharacterValidation.None,
                customValidator = null
            };
        }

        public static InputFieldConfiguration CreateCustom<TValidator>() where TValidator : TMP_InputValidator
        {
            return new InputFieldConfiguration
            {
                contentType = TMP_InputField.ContentType.Custom,
                charactervalidation = TMP_InputField.CharacterValidation.CustomValidator,
                customValidator = ScriptableObject.CreateInstance<TValidator>()
            };
        }
    }
}
