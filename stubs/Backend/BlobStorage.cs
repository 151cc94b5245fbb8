// Stand-in for Azure blob storage reads: GET {storage}/{container}/{file}{sas} with ETag and If-None-Match, Azure's error codes for a bad SAS token or a missing file.
using System;
using System.Globalization;

namespace EchoBackend
{
    internal static class BlobStorage
    {
        /// <summary>
        /// Serves a blob. Containers allow anonymous reads (as a container with public read access does);
        /// a request that carries a SAS token must carry one the storage issued for that container.
        /// </summary>
        public static BackendResponse Get(BackendStore store, BackendRequest request)
        {
            if (request.Method != "GET" && request.Method != "HEAD")
            {
                return Error(405, "UnsupportedHttpVerb", "The resource doesn't support the specified HTTP verb.");
            }

            string path = request.Path;
            string container = path.Split('/')[0];
            string signature = request.QueryValue("sig");
            if (signature != null || request.QueryValue("sv") != null)
            {
                if (!store.SasGrants(signature, container) || Expired(request.QueryValue("se")))
                {
                    return Error(403, "AuthenticationFailed",
                        "Server failed to authenticate the request. Make sure the value of Authorization header is formed correctly including the signature.");
                }
            }

            BlobFile blob = store.GetBlob(path);
            if (blob == null)
            {
                return Error(404, "BlobNotFound", "The specified blob does not exist.");
            }

            string ifNoneMatch = request.Header("If-None-Match");
            BackendResponse response = ifNoneMatch != null && ifNoneMatch == blob.ETag
                ? new BackendResponse { Status = 304 }
                : BackendResponse.Bytes(200, request.Method == "HEAD" ? Array.Empty<byte>() : blob.Data, blob.ContentType);
            response.Headers["ETag"] = blob.ETag;
            response.Headers["Last-Modified"] = blob.LastModified.ToString("r", CultureInfo.InvariantCulture);
            response.Headers["x-ms-blob-type"] = "BlockBlob";
            return response;
        }

        private static bool Expired(string expiry)
        {
            return expiry != null
                && DateTime.TryParse(expiry, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime until)
                && until < DateTime.UtcNow;
        }

        private static BackendResponse Error(int status, string code, string message)
        {
            BackendResponse response = BackendResponse.Text(status,
                $"<?xml version=\"1.0\" encoding=\"utf-8\"?><Error><Code>{code}</Code><Message>{message}</Message></Error>",
                "application/xml");
            response.Headers["x-ms-error-code"] = code;
            return response;
        }
    }
}
