// Stand-in for TextMesh Pro's text components (TMP_Text, TextMeshProUGUI): they hold their text (and a Graphic's colour); nothing is laid out or drawn.
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        private string _text = "";

        public virtual string text
        {
            get => _text;
            set => _text = value ?? "";
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
