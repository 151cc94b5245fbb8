// Stand-in for com.utilities.rest: the download cache folder, RestException with its Response, and the server-sent event interface.
using System;
using System.IO;
using UnityEngine;

namespace Utilities.WebRequestRest
{
    public static class Rest
    {
        /// <summary>Folder under the persistent data path where downloads (e.g. text-to-speech clips) are cached.</summary>
        public static string DownloadCacheDirectory => Path.Combine(Application.temporaryCachePath, "download_cache");
    }

    public sealed class Response
    {
        public Response(string request, string method, bool successful, long code, string body)
        {
            Request = request;
            Method = method;
            Successful = successful;
            Code = code;
            Body = body;
        }

        public string Request { get; }

        public string Method { get; }

        public bool Successful { get; }

        public long Code { get; }

        public string Body { get; }
    }

    public class RestException : Exception
    {
        public RestException(Response response, string message = null) : base(message ?? $"{response.Method} {response.Request} failed with status code {response.Code}: {response.Body}")
        {
            Response = response;
        }

        public Response Response { get; }
    }
}

namespace Utilities.WebRequestRest.Interfaces
{
    public interface IServerSentEvent
    {
        string ToJsonString();
    }
}
