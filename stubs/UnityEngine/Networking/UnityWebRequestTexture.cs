// Stand-in for UnityEngine.Networking.UnityWebRequestTexture: a GET whose body is decoded into a Texture2D.
namespace UnityEngine.Networking
{
    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => new UnityWebRequest(uri, "GET", new DownloadHandlerTexture(), null);
    }
}
