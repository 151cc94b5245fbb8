// Stand-in for UnityEngine.UI graphics (Graphic, MaskableGraphic, Image, RawImage): they hold colour, sprite or texture and fill settings; nothing is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        private Color _color = Color.white;

        public virtual Color color
        {
            get => _color;
            set => _color = value;
        }

        public virtual bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>The nearest Canvas on this object or above it, as Unity caches it.</summary>
        public Canvas canvas => GetComponentInParent<Canvas>(true);
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple,
            Sliced,
            Tiled,
            Filled
        }

        private float _fillAmount = 1f;

        public Sprite sprite { get; set; }

        public Type type { get; set; } = Type.Simple;

        public float fillAmount
        {
            get => _fillAmount;
            set => _fillAmount = Mathf.Clamp01(value);
        }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }
}
