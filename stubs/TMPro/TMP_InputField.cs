// Stand-in for TextMesh Pro's TMP_InputField and TMP_InputValidator: text with its events, focus through the EventSystem, and the character validation typing goes through.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>Custom validation of a typed character: inserts it into text at pos (advancing pos) and returns it, or returns '\0' to refuse it.</summary>
    [Serializable]
    public abstract class TMP_InputValidator : ScriptableObject
    {
        public abstract char Validate(ref string text, ref int pos, char ch);
    }

    /// <summary>
    /// An editable text field. Setting text raises onValueChanged only when it changes; selecting the field focuses it (onSelect) and
    /// deselecting it ends the edit (onEndEdit, onDeselect). Typed characters go through characterLimit and the validation that
    /// contentType, characterValidation or inputValidator give.
    /// </summary>
    public class TMP_InputField : Selectable
    {
        public enum ContentType
        {
            Standard,
            Autocorrected,
            IntegerNumber,
            DecimalNumber,
            Alphanumeric,
            Name,
            EmailAddress,
            Password,
            Pin,
            Custom
        }

        public enum LineType
        {
            SingleLine,
            MultiLineSubmit,
            MultiLineNewline
        }

        public enum CharacterValidation
        {
            None,
            Digit,
            Integer,
            Decimal,
            Alphanumeric,
            Name,
            Regex,
            EmailAddress,
            CustomValidator
        }

        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class SelectionEvent : UnityEvent<string>
        {
        }

        private string _text = "";
        private ContentType _contentType = ContentType.Standard;
        private CharacterValidation _characterValidation = CharacterValidation.None;
        private int _characterLimit;
        private bool _isFocused;
        private OnChangeEvent _onValueChanged = new OnChangeEvent();
        private SubmitEvent _onEndEdit = new SubmitEvent();
        private SubmitEvent _onSubmit = new SubmitEvent();
        private SelectionEvent _onSelect = new SelectionEvent();
        private SelectionEvent _onDeselect = new SelectionEvent();

        public Graphic placeholder { get; set; }

        public LineType lineType { get; set; } = LineType.SingleLine;

        public bool isFocused => _isFocused;

        public TMP_InputValidator inputValidator { get; set; }

        public string text
        {
            get => _text;
            set => SetText(value, true);
        }

        public ContentType contentType
        {
            get => _contentType;
            set
            {
                _contentType = value;
                switch (value)
                {
                    case ContentType.Standard:
                    case ContentType.Autocorrected:
                    case ContentType.Password:
                        _characterValidation = CharacterValidation.None;
                        break;
                    case ContentType.IntegerNumber:
                        _characterValidation = CharacterValidation.Integer;
                        break;
                    case ContentType.DecimalNumber:
                        _characterValidation = CharacterValidation.Decimal;
                        break;
                    case ContentType.Alphanumeric:
                        _characterValidation = CharacterValidation.Alphanumeric;
                        break;
                    case ContentType.Name:
                        _characterValidation = CharacterValidation.Name;
                        break;
                    case ContentType.EmailAddress:
                        _characterValidation = CharacterValidation.EmailAddress;
                        break;
                    case ContentType.Pin:
                        _characterValidation = CharacterValidation.Digit;
                        break;
                }
            }
        }

        /// <summary>Setting a validation other than the content type's makes the content type Custom, as in TextMesh Pro.</summary>
        public CharacterValidation characterValidation
        {
            get => _characterValidation;
            set
            {
                _characterValidation = value;
                _contentType = ContentType.Custom;
            }
        }

        /// <summary>The most characters typing may enter; 0 is no limit. Like TextMesh Pro, setting text in code is not limited.</summary>
        public int characterLimit
        {
            get => _characterLimit;
            set => _characterLimit = Math.Max(0, value);
        }

        public OnChangeEvent onValueChanged
        {
            get => _onValueChanged;
            set => _onValueChanged = value;
        }

        public SubmitEvent onEndEdit
        {
            get => _onEndEdit;
            set => _onEndEdit = value;
        }

        public SubmitEvent onSubmit
        {
            get => _onSubmit;
            set => _onSubmit = value;
        }

        public SelectionEvent onSelect
        {
            get => _onSelect;
            set => _onSelect = value;
        }

        public SelectionEvent onDeselect
        {
            get => _onDeselect;
            set => _onDeselect = value;
        }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        private void SetText(string value, bool sendCallback)
        {
            value = (value ?? "").Replace("\0", string.Empty);
            if (_text == value)
            {
                return;
            }

            _text = value;
            UpdateLabel();
            if (sendCallback)
            {
                _onValueChanged.Invoke(_text);
            }
        }

        private void UpdateLabel()
        {
            if (placeholder != null)
            {
                placeholder.enabled = string.IsNullOrEmpty(_text);
            }
        }

        /// <summary>Focuses the field for editing, as clicking into it does.</summary>
        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable() || _isFocused)
            {
                return;
            }

            _isFocused = true;
        }

        /// <summary>Ends editing: onEndEdit is raised with the text.</summary>
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!_isFocused)
            {
                return;
            }

            _isFocused = false;
            _onEndEdit.Invoke(_text);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            _onSelect.Invoke(_text);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            _onDeselect.Invoke(_text);
            base.OnDeselect(eventData);
        }

        protected override void OnDisable()
        {
            _isFocused = false;
            base.OnDisable();
        }

        /// <summary>
        /// Stand-in only: types the characters at the end of the text as a user would (a paste is the same), when the field is active,
        /// and interactable. Each character passes characterLimit and the field's validation; each accepted one raises
        /// onValueChanged. A newline in a single-line or multi-line-submit field submits instead: onSubmit, then the edit ends (onEndEdit).
        /// </summary>
        public void SimulateTyping(string characters)
        {
            if (!IsActive() || !IsInteractable() || characters == null)
            {
                return;
            }

            ActivateInputField();
            foreach (char ch in characters)
            {
                if ((ch == '\n' || ch == '\r') && lineType != LineType.MultiLineNewline)
                {
                    _onSubmit.Invoke(_text);
                    DeactivateInputField();
                    return;
                }

                Append(ch);
            }
        }

        private void Append(char input)
        {
            if (_characterLimit > 0 && _text.Length >= _characterLimit)
            {
                return;
            }

            if (_characterValidation == CharacterValidation.CustomValidator)
            {
                if (inputValidator != null)
                {
                    string newText = _text;
                    int position = newText.Length;
                    if (inputValidator.Validate(ref newText, ref position, input) != '\0')
                    {
                        SetText(newText, true);
                    }

                    return;
                }
            }
            else if (_characterValidation != CharacterValidation.None && Validate(_text, _text.Length, input) == '\0')
            {
                return;
            }

            SetText(_text + input, true);
        }

        /// <summary>The built-in validation rules for a character typed at pos.</summary>
        protected char Validate(string text, int pos, char ch)
        {
            switch (_characterValidation)
            {
                case CharacterValidation.Digit:
                    return char.IsDigit(ch) ? ch : '\0';
                case CharacterValidation.Integer:
                case CharacterValidation.Decimal:
                    if (char.IsDigit(ch))
                    {
                        return pos == 0 && text.StartsWith("-") ? '\0' : ch;
                    }

                    if (ch == '-' && pos == 0 && !text.Contains("-"))
                    {
                        return ch;
                    }

                    if (_characterValidation == CharacterValidation.Decimal && (ch == '.' || ch == ',') && !text.Contains(".") && !text.Contains(","))
                    {
                        return ch;
                    }

                    return '\0';
                case CharacterValidation.Alphanumeric:
                    return char.IsLetterOrDigit(ch) ? ch : '\0';
                case CharacterValidation.Name:
                    return char.IsLetter(ch) || ch == ' ' || ch == '\'' || ch == '-' ? ch : '\0';
                case CharacterValidation.EmailAddress:
                    if (char.IsLetterOrDigit(ch) || "!#$%&'*+-/=?^_`{|}~.".IndexOf(ch) >= 0)
                    {
                        return ch;
                    }

                    return ch == '@' && text.IndexOf('@') < 0 ? ch : '\0';
                default:
                    return ch;
            }
        }
    }
}
