// Stand-in for TextMesh Pro's TMP_Dropdown: its options, the selected index (clamped to the options) with onValueChanged, and the caption text it shows; no list is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>A choice among options. Setting value clamps it to the options and raises onValueChanged only when it changes.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class TMP_Dropdown : Selectable
    {
        /// <summary>One option. Not marked serializable: an instantiated copy of the dropdown shares its option objects in a list of its own.</summary>
        public class OptionData
        {
            private string _text;

            public OptionData()
            {
            }

            public OptionData(string text)
            {
                _text = text;
            }

            public string text
            {
                get => _text;
                set => _text = value;
            }
        }

        [Serializable]
        public class DropdownEvent : UnityEvent<int>
        {
        }

        private static readonly OptionData _noOptionData = new OptionData();

        private List<OptionData> _options = new List<OptionData>();
        private int _value;
        private DropdownEvent _onValueChanged = new DropdownEvent();

        public TMP_Text captionText { get; set; }

        public List<OptionData> options
        {
            get => _options;
            set
            {
                _options = value;
                RefreshShownValue();
            }
        }

        public DropdownEvent onValueChanged
        {
            get => _onValueChanged;
            set => _onValueChanged = value;
        }

        public int value
        {
            get => _value;
            set => SetValue(value, true);
        }

        public void SetValueWithoutNotify(int input) => SetValue(input, false);

        private void SetValue(int input, bool sendCallback)
        {
            if (options.Count == 0)
            {
                return;
            }

            int newValue = Mathf.Clamp(input, 0, options.Count - 1);
            if (newValue == _value)
            {
                return;
            }

            _value = newValue;
            RefreshShownValue();
            if (sendCallback)
            {
                _onValueChanged.Invoke(_value);
            }
        }

        /// <summary>Shows the selected option's text in the caption.</summary>
        public void RefreshShownValue()
        {
            OptionData data = _noOptionData;
            if (options.Count > 0)
            {
                data = options[Mathf.Clamp(_value, 0, options.Count - 1)];
            }

            if (captionText != null)
            {
                captionText.text = data?.text ?? "";
            }
        }

        public void AddOptions(List<OptionData> options)
        {
            this.options.AddRange(options);
            RefreshShownValue();
        }

        public void AddOptions(List<string> options)
        {
            foreach (string option in options)
            {
                this.options.Add(new OptionData(option));
            }

            RefreshShownValue();
        }

        public void ClearOptions()
        {
            options.Clear();
            _value = 0;
            RefreshShownValue();
        }
    }
}
