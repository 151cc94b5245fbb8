/*
 * Variant that paints with onColor or offColor depending on isOn, ignoring the inherited color
 * field.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Echo
{
    public class SetColorPresetToggle : SetColorPreset
    {
        [SerializeField]
        private ColorPresetSystem.ColorTypes onColor;
        
        [SerializeField]
        private ColorPresetSystem.ColorTypes offColor;

        public bool isOn;

        /// <summary>
        /// Both targets get the same preset, chosen by isOn.
        /// </summary>
        protected override void OnSetColor()
        {
            if (_image != null)
            {
                _image.color = _system.GetPresetColor(isOn ? onColor : offColor);
            }
            if (_text)
            {
                _text.color = _system.GetPresetColor(isOn ? onColor : offColor);
            }
        }

        /// <summary>
        /// Without a resolved system, only the flag is stored and nothing is painted.
        /// </summary>
        public void Toggle(bool on)
        {
            isOn = on;
            if (_system != null)
            {
                SetColor();
            }
        }
        
    }
}
