using UnityEngine;

namespace Echo.Create.UI
{
    /// <summary>
    /// The page of the scenario editor where the organisation's images and videos are browsed.
    /// </summary>
    public class CreateMediaBrowserUIManager : MonoBehaviour
    {
        public void Open()
        {
            gameObject.SetActive(true);
        }
    }
}
