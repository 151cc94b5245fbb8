using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Echo.UI
{
    /// <summary>
    /// One slide of a presentation an AI character gives: a title with either text (bullet points) or an image
    /// downloaded from its url (an illustration).
    /// </summary>
    public class SlidePresentationViewer : MonoBehaviour
    {
        [Header("References")]
        [SerializeField]
        private TMP_Text _title;
        [SerializeField]
        private TMP_Text _text;
        [SerializeField]
        private RawImage _image;

        public void SetupTitle(string title)
        {
            _title.text = title;
        }

        public void SetupText(string text)
        {
            _text.text = text;
            _text.gameObject.SetActive(true);
            _image.gameObject.SetActive(false);
        }

        public void SetupImage(string url)
        {
            _text.gameObject.SetActive(false);
            _image.gameObject.SetActive(true);
            StartCoroutine(DownloadImageRoutine(url));
        }

        private IEnumerator DownloadImageRoutine(string url)
        {
            using (UnityWebRequest request = UnityWebRequestTexture.GetTexture(url))
            {
                yield return request.SendWebRequest();

                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError($"[{nameof(SlidePresentationViewer)}] Failed to download illustration {url}: {request.error}");
                    yield break;
                }

                _image.texture = DownloadHandlerTexture.GetContent(request);
            }
        }
    }
}
