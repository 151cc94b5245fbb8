// Stand-in for the HTTP side of the Echo platform backend: one request as it reached the stand-in server and the answer to send back.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.Web;

namespace EchoBackend
{
    /// <summary>A request as it reached the server: the original host is the first path segment.</summary>
    internal sealed class BackendRequest
    {
        public string Method;
        public string Host;
        public string Path;
        public string Query;
        public NameValueCollection Headers = new NameValueCollection();
        public byte[] Body = Array.Empty<byte>();

        public string Header(string name) => Headers[name];

        public string QueryValue(string name) => HttpUtility.ParseQueryString(Query ?? string.Empty)[name];

        public string BodyText => Encoding.UTF8.GetString(Body);
    }

    /// <summary>The answer of a handler.</summary>
    internal sealed class BackendResponse
    {
        public int Status = 200;
        public string ContentType = "text/plain; charset=utf-8";
        public byte[] Body = Array.Empty<byte>();
        public Dictionary<string, string> Headers = new Dictionary<string, string>();

        public static BackendResponse Text(int status, string text, string contentType = "text/plain; charset=utf-8")
        {
            return new BackendResponse { Status = status, ContentType = contentType, Body = Encoding.UTF8.GetBytes(text ?? string.Empty) };
        }

        public static BackendResponse Json(int status, string json) => Text(status, json, "application/json; charset=utf-8");

        /// <summary>The platform functions answer text encrypted as the project's EncryptionUtility does, errors included.</summary>
        public static BackendResponse Encrypted(int status, string text) => Text(status, BackendCrypto.Encrypt(text));

        public static BackendResponse Bytes(int status, byte[] data, string contentType)
        {
            return new BackendResponse { Status = status, ContentType = contentType, Body = data ?? Array.Empty<byte>() };
        }
    }
}
