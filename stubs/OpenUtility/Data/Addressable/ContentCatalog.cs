// Stand-in for the content catalogs behind OpenUtility.Data.Addressable: the catalog file format ({"entries":[...]}), its cache folder, and the registration of its addresses with Addressables.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;

namespace OpenUtility.Data.Addressable
{
    /// <summary>
    /// A catalog: {"entries":[{"key":"lobby","scene":true},{"key":"EnvironmentPreviewSettings","type":"Echo.Shared.Settings.EnvironmentPreviewSettings","data":{...},"size":1024}]}.
    /// A scene entry loads as an empty scene of its key; an asset entry loads as a ScriptableObject of its type filled from data; size is its bundle's download size in bytes.
    /// </summary>
    internal sealed class ContentCatalog
    {
        private ContentCatalog(string id, List<JObject> entries)
        {
            Id = id;
            Entries = entries;
        }

        /// <summary>The catalog's path without its query (no SAS token).</summary>
        public string Id { get; }

        public List<JObject> Entries { get; }

        public ResourceLocationMap Locator { get; private set; }

        public static string IdOf(string path)
        {
            int query = path.IndexOf('?');
            return query >= 0 ? path.Substring(0, query) : path;
        }

        public static bool TryParse(string id, string json, out ContentCatalog catalog, out string error)
        {
            catalog = null;
            error = null;
            try
            {
                JObject root = JObject.Parse(json);
                if (!(root["entries"] is JArray entries))
                {
                    error = $"The content catalog {id} has no entries";
                    return false;
                }

                var parsed = new List<JObject>();
                foreach (JToken token in entries)
                {
                    if (!(token is JObject entry) || entry.Value<string>("key") == null)
                    {
                        error = $"The content catalog {id} has an entry without a key";
                        return false;
                    }

                    parsed.Add(entry);
                }

                catalog = new ContentCatalog(id, parsed);
                return true;
            }
            catch (JsonException e)
            {
                error = $"The content catalog {id} could not be read: {e.Message}";
                return false;
            }
        }

        public static string Key(JObject entry) => entry.Value<string>("key");

        public static long Size(JObject entry) => entry.Value<long?>("size") ?? 0;

        public static string ToJson(IEnumerable<JObject> entries) => new JObject { ["entries"] = new JArray(entries.Select(e => e.DeepClone())) }.ToString(Formatting.None);

        /// <summary>Registers the catalog's addresses with Addressables, each with the download size of what the cache does not hold yet.</summary>
        public void Register(ContentCatalog cached)
        {
            Locator = new ResourceLocationMap(Id);
            foreach (JObject entry in Entries)
            {
                Locator.Add(CreateAddress(entry, cached == null || !cached.Holds(entry) ? Size(entry) : 0));
            }

            Addressables.AddResourceLocator(Locator);
        }

        public void Unregister()
        {
            if (Locator != null)
            {
                Addressables.RemoveResourceLocator(Locator);
            }
        }

        public bool Holds(JObject entry) => Entries.Any(e => JToken.DeepEquals(e, entry));

        public bool Contains(string key) => Entries.Any(e => Key(e) == key);

        /// <summary>Marks the entry as cached: its address no longer has anything to download.</summary>
        public void MarkCached(JObject entry)
        {
            if (Locator != null && Locator.TryGet(Key(entry), out AddressEntry address))
            {
                address.DownloadSize = 0;
            }
        }

        private static AddressEntry CreateAddress(JObject entry, long downloadSize)
        {
            string key = Key(entry);
            if (entry.Value<bool?>("scene") == true)
            {
                return new AddressEntry { Key = key, IsScene = true, DownloadSize = downloadSize };
            }

            string typeName = entry.Value<string>("type");
            string data = entry["data"]?.ToString(Formatting.None);
            ScriptableObject instance = null;
            return new AddressEntry
            {
                Key = key,
                DownloadSize = downloadSize,
                LoadAsset = requested =>
                {
                    if (!instance)
                    {
                        instance = CreateAsset(key, typeName, data, requested);
                    }

                    return instance;
                }
            };
        }

        /// <summary>A ScriptableObject of the named type with its serialized fields read from data before Awake and OnEnable, as an asset is loaded.</summary>
        private static ScriptableObject CreateAsset(string key, string typeName, string data, Type requested)
        {
            Type type = requested.FullName == typeName ? requested : FindType(typeName);
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError($"[Addressables] The asset '{key}' has the type '{typeName}', which is not a ScriptableObject type of the loaded assemblies");
                return null;
            }

            var asset = (ScriptableObject)Activator.CreateInstance(type, true);
            FieldSerializer.InitializeSerializedFields(asset);
            if (!string.IsNullOrEmpty(data))
            {
                JsonUtility.FromJsonOverwrite(data, asset);
            }

            AddBlankArt(asset, key);
            asset.name = key;
            ScriptableObject.OnCreated(asset);
            return asset;
        }

        /// <summary>
        /// The bundle's art, which the data can't hold: each sprite of the asset and of its serialized entries is a blank placeholder.
        /// </summary>
        private static void AddBlankArt(object target, string name)
        {
            foreach (FieldInfo field in target.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                object value = field.GetValue(target);
                if (field.FieldType == typeof(Sprite) && value == null)
                {
                    field.SetValue(target, Sprite.Create(new Texture2D(1, 1) { name = name }, new Rect(0, 0, 1, 1), Vector2.zero));
                }
                else if (value is Array entries && field.FieldType.GetElementType().IsDefined(typeof(SerializableAttribute), false))
                {
                    foreach (object entry in entries)
                    {
                        if (entry != null)
                        {
                            AddBlankArt(entry, name);
                        }
                    }
                }
            }
        }

        private static Type FindType(string fullName)
        {
            if (string.IsNullOrEmpty(fullName))
            {
                return null;
            }

            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(fullName, false);
                if (type != null)
                {
                    return type;
                }
            }

            return null;
        }
    }

    /// <summary>The folder under Application.persistentDataPath where downloaded content's catalogs are kept.</summary>
    internal static class ContentCache
    {
        public static string Folder => Path.Combine(Application.persistentDataPath, "AddressablesCache");

        public static string FileOf(string catalogId)
        {
            using var sha = SHA256.Create();
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(catalogId));
            return Path.Combine(Folder, string.Concat(hash.Take(16).Select(b => b.ToString("x2"))) + ".json");
        }

        public static ContentCatalog Read(string catalogId)
        {
            string file = FileOf(catalogId);
            if (!File.Exists(file))
            {
                return null;
            }

            return ContentCatalog.TryParse(catalogId, File.ReadAllText(file), out ContentCatalog catalog, out _) ? catalog : null;
        }

        public static void Write(string catalogId, string json)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FileOf(catalogId), json);
        }

        public static bool Exists() => Directory.Exists(Folder) && Directory.EnumerateFiles(Folder, "*.json").Any();

        public static void Delete()
        {
            if (Directory.Exists(Folder))
            {
                Directory.Delete(Folder, true);
            }
        }
    }
}
