// Stand-in for the Echo platform's databases and blob storage: one in-memory store seeded from the backend data file; every access holds its lock.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EchoBackend
{
    /// <summary>One file in blob storage.</summary>
    internal sealed class BlobFile
    {
        public byte[] Data;
        public string ETag;
        public DateTime LastModified;
        public string ContentType;
    }

    internal sealed class BackendStore
    {
        private readonly Dictionary<string, BlobFile> _blobs = new Dictionary<string, BlobFile>(StringComparer.Ordinal);
        private int _blobVersion;

        /// <summary>Held by every request while it reads or changes the store.</summary>
        public readonly object Sync = new object();

        /// <summary>The data file without its blobs and images: platform, users, organizations, voices, public content.</summary>
        public JObject Root { get; }

        private BackendStore(JObject root)
        {
            Root = root;
        }

        public static BackendStore Load(string json)
        {
            JObject root = ParseObject(json);
            var store = new BackendStore(root);
            JObject images = root["images"] as JObject ?? new JObject();
            foreach (JObject blob in (root["blobs"] as JArray ?? new JArray()).OfType<JObject>())
            {
                string path = (string)blob["path"];
                byte[] data;
                if (blob["image"] != null)
                {
                    data = Convert.FromBase64String((string)images[(string)blob["image"]]);
                }
                else if (blob["base64"] != null)
                {
                    data = Convert.FromBase64String((string)blob["base64"]);
                }
                else if (blob["json"] != null)
                {
                    data = Encoding.UTF8.GetBytes(blob["json"].ToString(Formatting.None));
                }
                else
                {
                    data = Encoding.UTF8.GetBytes((string)blob["text"] ?? string.Empty);
                }

                store.PutBlob(path, data);
            }

            root.Remove("blobs");
            root.Remove("images");
            return store;
        }

        /// <summary>Parses a JSON object keeping dates as the strings they were sent as.</summary>
        public static JObject ParseObject(string json)
        {
            using var reader = new JsonTextReader(new System.IO.StringReader(json)) { DateParseHandling = DateParseHandling.None };
            return JObject.Load(reader);
        }

        public IEnumerable<JObject> Users => (Root["users"] as JArray ?? new JArray()).OfType<JObject>();

        public IEnumerable<JObject> Organizations => (Root["organizations"] as JArray ?? new JArray()).OfType<JObject>();

        public JObject UserByToken(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return null;
            }

            return Users.FirstOrDefault(user => (string)user["access_token"] == token);
        }

        public JObject UserByEmail(string email)
        {
            if (string.IsNullOrEmpty(email))
            {
                return null;
            }

            return Users.FirstOrDefault(user => string.Equals((string)user["email"], email, StringComparison.OrdinalIgnoreCase));
        }

        public JObject OrganizationById(int id)
        {
            return Organizations.FirstOrDefault(org => (int)org["id"] == id);
        }

        public JObject OrganizationOf(JObject user)
        {
            return user == null ? null : OrganizationById((int)user["organization_id"]);
        }

        public JObject OrganizationByDatabase(string databaseName)
        {
            return Organizations.FirstOrDefault(org => (string)org["database_name"] == databaseName);
        }

        public JObject OrganizationBySubscriptionKey(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }

            return Organizations.FirstOrDefault(org => (string)org["api_subscription_key"] == key);
        }

        /// <summary>The public storage of one content type for one licence type ("dev" or "prod").</summary>
        public JObject PublicStorage(string licenseType, string contentType)
        {
            return (Root["publicContent"] as JArray ?? new JArray()).OfType<JObject>().FirstOrDefault(entry =>
                (string)entry["license_type"] == licenseType && (string)entry["content_type"] == contentType);
        }

        /// <summary>The public models, interactables, groups and create data of one content type.</summary>
        public JObject PublicData(string contentType)
        {
            return string.IsNullOrEmpty(contentType) ? null : Root["publicData"]?[contentType] as JObject;
        }

        /// <summary>A list of the organisation (models, scenarios, ...), created when missing.</summary>
        public static JArray List(JObject owner, string name)
        {
            if (!(owner[name] is JArray list))
            {
                list = new JArray();
                owner[name] = list;
            }

            return list;
        }

        public BlobFile GetBlob(string path)
        {
            return path != null && _blobs.TryGetValue(path, out BlobFile blob) ? blob : null;
        }

        public BlobFile PutBlob(string path, byte[] data)
        {
            _blobVersion++;
            byte[] hash = SHA256.HashData(data);
            var blob = new BlobFile
            {
                Data = data,
                ETag = $"\"0x{_blobVersion:X4}{Convert.ToHexString(hash, 0, 6)}\"",
                LastModified = DateTime.UtcNow,
                ContentType = ContentTypeOf(path)
            };
            _blobs[path] = blob;
            return blob;
        }

        public bool DeleteBlob(string path)
        {
            return _blobs.Remove(path);
        }

        /// <summary>The paths under a folder (all depths), in name order.</summary>
        public List<string> ListBlobs(string folder)
        {
            string prefix = folder.TrimEnd('/') + "/";
            return _blobs.Keys.Where(key => key.StartsWith(prefix, StringComparison.Ordinal)).OrderBy(key => key, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Whether a SAS signature opens a container. An organisation's token opens its own container and the public
        /// containers (the code sends it with public catalogs too); a public storage token opens the public containers.
        /// </summary>
        public bool SasGrants(string signature, string container)
        {
            var publicEntries = (Root["publicContent"] as JArray ?? new JArray()).OfType<JObject>().ToList();
            if (publicEntries.Any(entry => ContainerOf((string)entry["storageName"]) == container)
                && publicEntries.Any(entry => SignatureOf((string)entry["sasToken"]) == signature))
            {
                return true;
            }

            return Organizations.Any(org => SignatureOf((string)org["blob_storage_sas_token"]) == signature
                && (ContainerOf((string)org["storage"]) == container
                    || publicEntries.Any(entry => ContainerOf((string)entry["storageName"]) == container)));
        }

        private static string ContainerOf(string storageName) => (storageName ?? string.Empty).Split('/')[0];

        private static string SignatureOf(string sas)
        {
            return string.IsNullOrEmpty(sas) ? null : System.Web.HttpUtility.ParseQueryString(sas.TrimStart('?'))["sig"];
        }

        /// <summary>The store in the data file's format (blobs as Base64).</summary>
        public JObject Snapshot()
        {
            var copy = (JObject)Root.DeepClone();
            copy["blobs"] = new JArray(_blobs.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair =>
                new JObject { ["path"] = pair.Key, ["base64"] = Convert.ToBase64String(pair.Value.Data) }));
            return copy;
        }

        private static string ContentTypeOf(string path)
        {
            switch (System.IO.Path.GetExtension(path).ToLowerInvariant())
            {
                case ".png": return "image/png";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".json": return "application/json";
                case ".mp4": return "video/mp4";
                case ".html": return "text/html";
                case ".txt": return "text/plain";
                case ".pdf": return "application/pdf";
                default: return "application/octet-stream";
            }
        }
    }
}
