/*
 * Colors an Image and/or TMP_Text on the same object from a shared ColorPresetSystem. It repaints
 * when the preset type changes, on enable, and whenever the system raises ColorChanged; OnSetColor
 * is the override point for subclasses.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Echo
{
    public class SetColorPreset : MonoBehaviour
    {
        [SerializeField]
        private ColorPresetSystem.ColorTypes color;

        public ColorPresetSystem.ColorTypes Color
        {
            get => color;
            // Repaints only when the value actually changes.
            set
            {
                if (color == value) return;
                color = value;
                SetColor();
            }
        }
        
        protected Image _image;
        protected TMP_Text _text;
        protected ColorPresetSystem _system;
        
        private void Awake()
        {
            _image = GetComponent<Image>();
            _text = GetComponent<TMP_Text>();
            _system = EchoApp.GetSharedSystem<ColorPresetSystem>();
        }

        public void SetColor()
        {
            OnSetColor();
        }

        protected virtual void OnSetColor()
        {
            if (_image != null)
            {
                _image.color = _system.GetPresetColor(color);
            }
            if (_text)
            {
                _text.color = _system.GetPresetColor(color);
            }
        }
        
        private void OnEnable()
        {
            // If no system was found in Awake, the component neither paints nor subscribes; the
            // handler added here is removed in OnDisable.
            if (_system == null) return;
            SetColor();
            _system.ColorChanged += SetColor;
        }
        
        private void OnDisable()
        {
            if (_system == null) return;
            _system.ColorChanged -= SetColor;
        }

        /// <summary>
        /// Runs in the editor, so the system is fetched again here and the preview repaints when
        /// fields change.
        /// </summary>
        private void OnValidate()
        {
            _system = EchoApp.GetSharedSystem<ColorPresetSystem>();
            if (_system != null)
            {
                SetColor();
            }
        }
    }
}
