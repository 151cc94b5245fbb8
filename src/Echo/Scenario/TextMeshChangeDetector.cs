using System;
using System.Globalization;
using TMPro;
using UnityEngine;

namespace Echo.Scenario
{
    /// <summary>
    /// Watches the number shown by the text mesh on this object and tells its listeners when another component
    /// changes it, with the previous and the new number.
    /// </summary>
    [RequireComponent(typeof(TMP_Text))]
    public class TextMeshChangeDetector : MonoBehaviour
    {
        private event Action<float, float> Changed;

        private TMP_Text _textMesh;
        private string _lastText;

        public void AddListener(Action<float, float> listener)
        {
            Changed += listener;
        }

        private void Awake()
        {
            _textMesh = GetComponent<TMP_Text>();
            _lastText = _textMesh.text;
        }

        private void LateUpdate()
        {
            string text = _textMesh.text;
            if (text == _lastText)
            {
                return;
            }

            string previousText = _lastText;
            _lastText = text;

            if (!TryParse(text, out float newValue))
            {
                return;
            }

            TryParse(previousText, out float previousValue);
            Changed?.Invoke(previousValue, newValue);
        }

        private static bool TryParse(string text, out float value)
        {
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
