/*
 * This spreads a pasted code across a row of input fields that each have a character limit. Every
 * field's change listener checks whether the field was just filled up to its limit with the start
 * of a clipboard text that is longer than that limit. If so, it removes _trimCharacters from the
 * clipboard text and fills this field and then each later field in order. Example: limits of 4 and
 * clipboard "AB12-CD34" with trim "-": the first field gets "AB12" and the next gets "CD34".
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace Echo
{
    public class InputFieldAutoFiller : MonoBehaviour
    {
        [SerializeField]
        private TMP_InputField[] _inputFields;

        [SerializeField]
        private string _trimCharacters = "-";

        private void Awake()
        {
            for (int i = 0; i < _inputFields.Length; ++i)
            {
                // The index is copied per iteration because the loop variable is shared; without
                // the copy, every listener would see its final value.
                int indexOfInputField = i;

                _inputFields[i].onValueChanged.AddListener(
                    delegate (string newString)
                    {
                        OnInputFieldChanged(indexOfInputField, newString);
                    }
                );
            }
        }

        private void OnInputFieldChanged(int indexOfInputField, string newString)
        {
            TMP_InputField inputField = _inputFields[indexOfInputField];
            string clipboardContent = GUIUtility.systemCopyBuffer;

            // Only reacts when the field's new text matches the start of the clipboard.
            if (!clipboardContent.StartsWith(newString))
            {
                return;
            }

            if (newString.Length != inputField.characterLimit)
            {
                return;
            }

            // A clipboard text that fits in this field needs no spreading.
            if (clipboardContent.Length <= inputField.characterLimit)
            {
                return;
            }

            //Copied string might host some unwanted characters. Remove these characters before use.
            string trimmedClipboardContent = clipboardContent.Replace(_trimCharacters, string.Empty);

            //Set the remaining characters in all input fields that we can afford.
            int numberOfCharsForInput = Mathf.Min(trimmedClipboardContent.Length, inputField.characterLimit);
            // Replace removes each occurrence of the whole _trimCharacters string, not each of its
            // characters separately.
            string textForNextInput = trimmedClipboardContent[..numberOfCharsForInput];

            // Setting text without notify keeps this from re-entering the change listeners.
            inputField.SetTextWithoutNotify(textForNextInput);

            //After input gets the characters it can support, give the remaining characters to the next input field.
            string remainingText = trimmedClipboardContent[inputField.characterLimit..];

            // Each later field takes up to its own limit from what is left; once remainingText is
            // empty, the remaining fields are set to empty text.
            for (int j = indexOfInputField + 1; j < _inputFields.Length; ++j)
            {
                TMP_InputField currInputField = _inputFields[j];

                numberOfCharsForInput = Mathf.Min(remainingText.Length, currInputField.characterLimit);
                textForNextInput = remainingText[..numberOfCharsForInput];

                currInputField.SetTextWithoutNotify(textForNextInput);

                remainingText = remainingText[numberOfCharsForInput..];
            }
        }
    }
}
