using UnityEngine;
using UnityEngine.UI;

namespace Echo.Create.UI
{
    /// <summary>
    /// Shows the image of an interactable group, so interactables can be looked up on it.
    /// </summary>
    public class ImageSearch : MonoBehaviour
    {
        [SerializeField] private RawImage _image;

        public void LoadImage(Texture2D texture)
        {
            _image.texture = texture;
            gameObject.SetActive(true);
        }
    }
}
