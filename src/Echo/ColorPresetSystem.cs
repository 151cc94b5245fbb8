using System;
using UnityEngine;

namespace Echo
{
    /// <summary>
    /// The colours that UI elements take by preset; the organisation's identity colour can change at run time.
    /// </summary>
    public class ColorPresetSystem : EchoSystem
    {
        public enum ColorTypes
        {
            OrgIdentity,
            GenericGrey
        }

        [SerializeField]
        private Color _organizationIdentityColor = new Color(0.12f, 0.45f, 0.85f);

        [SerializeField]
        private Color _genericGreyColor = new Color(0.5f, 0.5f, 0.5f);

        private Color? _organizationColor;

        public event Action ColorChanged;

        public Color GetPresetColor(ColorTypes type)
        {
            switch (type)
            {
                case ColorTypes.OrgIdentity:
                    return _organizationColor ?? _organizationIdentityColor;
                case ColorTypes.GenericGrey:
                    return _genericGreyColor;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }

        public void SetOrganizationColor(Color color)
        {
            _organizationColor = color;
            ColorChanged?.Invoke();
        }

        public override void ClearRuntimeCache()
        {
            _organizationColor = null;
            ColorChanged?.Invoke();
        }
    }
}
