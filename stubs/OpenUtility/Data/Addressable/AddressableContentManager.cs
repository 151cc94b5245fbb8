// Stand-in for OpenUtility.Data.Addressable.AddressableContentManager: downloads content catalogs through UnityWebRequest (with the SAS token on the storage urls), registers their addresses, and keeps downloaded content's catalogs in the cache folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using OpenUtility.DelayedExecution;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace OpenUtility.Data.Addressable
{
    public static class AddressableContentManager
    {
        private static readonly List<ContentCatalog> _loaded = new List<ContentCatalog>();
        private static Func<string> _sasTokenProvider;
        private static string _devUrl;
        private static string _prodUrl;

        public static bool HasLoadedCatalogs => _loaded.Count > 0;

        internal static IEnumerable<ContentCatalog> LoadedCatalogs => _loaded;

        public static bool HasLoadedCatalog(string catalogPath) => Find(catalogPath) != null;

        /// <summary>From now on the provider's SAS token is appended to every catalog url under the two storage urls.</summary>
        public static void EnableSasTokenUsage(Func<string> sasTokenProvider, string devUrl, string prodUrl)
        {
            _sasTokenProvider = sasTokenProvider;
            _devUrl = devUrl;
            _prodUrl = prodUrl;
        }

        public static void DisableSasTokenUsage()
        {
            _sasTokenProvider = null;
            _devUrl = null;
            _prodUrl = null;
        }

        /// <summary>Downloads the catalog and registers its addresses (replacing an earlier load of it); the callback comes on a later frame.</summary>
        public static bool DownloadContentCatalog(string catalogPath, Action<RequestResult> callback)
        {
            if (string.IsNullOrEmpty(catalogPath))
            {
                return false;
            }

            Fetch(catalogPath, (catalog, error) =>
            {
                if (catalog == null)
                {
                    Invoke(callback, RequestResult.CreateError(error));
                    return;
                }

                Load(catalog);
                Invoke(callback, RequestResult.CreateSuccess());
            });
            return true;
        }

        /// <summary>Registers the catalog of the content downloaded earlier from that path, from the cache folder (no connection needed).</summary>
        public static bool LoadContentCatalog(string catalogPath, Action<RequestResult> callback)
        {
            if (string.IsNullOrEmpty(catalogPath))
            {
                return false;
            }

            string id = ContentCatalog.IdOf(catalogPath);
            Execute.NextFrame(() =>
            {
                ContentCatalog cached = ContentCache.Read(id);
                if (cached == null)
                {
                    Invoke(callback, RequestResult.CreateError($"No downloaded content is cached for the catalog {id}"));
                    return;
                }

                Load(cached);
                Invoke(callback, RequestResult.CreateSuccess());
            });
            return true;
        }

        /// <summary>Downloads the content of a loaded catalog; false when the catalog is not loaded.</summary>
        public static bool DownloadContent(string catalogPath, Action<RequestResult> callback, Action<DownloadStatus> statusCallback = null)
        {
            ContentCatalog catalog = Find(catalogPath);
            if (catalog == null)
            {
                return false;
            }

            Download(catalog.Entries.Select(e => (catalog, e)).ToList(), callback, statusCallback);
            return true;
        }

        /// <summary>Downloads the content of the addresses; false when no catalog is loaded; an address of no loaded catalog fails the download.</summary>
        public static bool DownloadContent(IEnumerable keys, Action<RequestResult> callback, Action<DownloadStatus> statusCallback = null)
        {
            if (keys == null || _loaded.Count == 0)
            {
                return false;
            }

            var items = new List<(ContentCatalog, JObject)>();
            foreach (object key in keys)
            {
                string address = key?.ToString();
                ContentCatalog catalog = _loaded.FirstOrDefault(c => c.Contains(address));
                if (catalog == null)
                {
                    string error = new InvalidKeyException(key).Message;
                    Execute.NextFrame(() => Invoke(callback, RequestResult.CreateError(error)));
                    return true;
                }

                items.Add((catalog, catalog.Entries.First(e => ContentCatalog.Key(e) == address)));
            }

            Download(items, callback, statusCallback);
            return true;
        }

        /// <summary>Downloads the content of every loaded catalog; false when none is loaded.</summary>
        public static bool DownloadContent(Action<RequestResult> callback, Action<DownloadStatus> statusCallback = null)
        {
            if (_loaded.Count == 0)
            {
                return false;
            }

            Download(_loaded.SelectMany(c => c.Entries.Select(e => (c, e))).ToList(), callback, statusCallback);
            return true;
        }

        /// <summary>The loaded catalogs whose remote version differs from the catalog kept with their downloaded content.</summary>
        public static void GetUpdatedCatalogs(Action<DataRequestResult<string[]>> callback)
        {
            List<ContentCatalog> catalogs = _loaded.ToList();
            if (catalogs.Count == 0)
            {
                Execute.NextFrame(() => Invoke(callback, DataRequestResult<string[]>.CreateSuccess(Array.Empty<string>())));
                return;
            }

            var updated = new List<string>();
            string failure = null;
            int remaining = catalogs.Count;
            foreach (ContentCatalog catalog in catalogs)
            {
                Fetch(catalog.Id, (remote, error) =>
                {
                    if (remote == null)
                    {
                        failure ??= error;
                    }
                    else
                    {
                        ContentCatalog cached = ContentCache.Read(catalog.Id);
                        if (cached == null || !SameEntries(remote, cached))
                        {
                            updated.Add(catalog.Id);
                        }
                    }

                    if (--remaining == 0)
                    {
                        Invoke(callback, failure != null
                            ? DataRequestResult<string[]>.CreateError(failure)
                            : DataRequestResult<string[]>.CreateSuccess(updated.ToArray()));
                    }
                });
            }
        }

        /// <summary>Downloads the catalogs again and registers them in place of the loaded ones.</summary>
        public static bool DownloadUpdatedCatalogs(string[] catalogs, Action<RequestResult> callback)
        {
            if (catalogs == null)
            {
                return false;
            }

            if (catalogs.Length == 0)
            {
                Execute.NextFrame(() => Invoke(callback, RequestResult.CreateSuccess()));
                return true;
            }

            string failure = null;
            int remaining = catalogs.Length;
            foreach (string catalogPath in catalogs)
            {
                Fetch(catalogPath, (catalog, error) =>
                {
                    if (catalog == null)
                    {
                        failure ??= error;
                    }
                    else
                    {
                        Load(catalog);
                    }

                    if (--remaining == 0)
                    {
                        Invoke(callback, failure != null ? RequestResult.CreateError(failure) : RequestResult.CreateSuccess());
                    }
                });
            }

            return true;
        }

        /// <summary>The bytes of the loaded catalogs' content that the cache does not hold yet; null when there is nothing to download.</summary>
        public static void GetDownloadSize(Action<DataRequestResult<long?>> callback)
        {
            Execute.NextFrame(() =>
            {
                long size = _loaded.Sum(catalog =>
                {
                    ContentCatalog cached = ContentCache.Read(catalog.Id);
                    return catalog.Entries.Where(e => cached == null || !cached.Holds(e)).Sum(ContentCatalog.Size);
                });
                Invoke(callback, DataRequestResult<long?>.CreateSuccess(size > 0 ? size : (long?)null));
            });
        }

        /// <summary>Forgets the loaded catalogs and their addresses (the cache folder stays).</summary>
        public static void ClearRuntimeCache()
        {
            foreach (ContentCatalog catalog in _loaded)
            {
                catalog.Unregister();
            }

            _loaded.Clear();
        }

        /// <summary>Registers every loaded catalog again, so that their download sizes follow the cache.</summary>
        internal static void Reregister()
        {
            foreach (ContentCatalog catalog in _loaded)
            {
                catalog.Unregister();
                catalog.Register(ContentCache.Read(catalog.Id));
            }
        }

        private static ContentCatalog Find(string catalogPath)
        {
            if (string.IsNullOrEmpty(catalogPath))
            {
                return null;
            }

            string id = ContentCatalog.IdOf(catalogPath);
            return _loaded.FirstOrDefault(c => c.Id == id);
        }

        private static void Load(ContentCatalog catalog)
        {
            ContentCatalog previous = Find(catalog.Id);
            if (previous != null)
            {
                previous.Unregister();
                _loaded.Remove(previous);
            }

            catalog.Register(ContentCache.Read(catalog.Id));
            _loaded.Add(catalog);
        }

        /// <summary>Marks the entries' content as downloaded, one per frame, reporting the progress; the catalogs go to the cache folder.</summary>
        private static void Download(List<(ContentCatalog catalog, JObject entry)> items, Action<RequestResult> callback, Action<DownloadStatus> statusCallback)
        {
            List<(ContentCatalog catalog, JObject entry)> pending = items
                .Where(i => !(ContentCache.Read(i.catalog.Id)?.Holds(i.entry) ?? false))
                .ToList();
            long total = pending.Sum(i => ContentCatalog.Size(i.entry));
            long downloaded = 0;
            int index = 0;

            void Step()
            {
                if (index < pending.Count)
                {
                    (ContentCatalog catalog, JObject entry) = pending[index++];
                    try
                    {
                        Store(catalog, entry);
                    }
                    catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException)
                    {
                        Invoke(callback, RequestResult.CreateError($"Failed to store the content of '{ContentCatalog.Key(entry)}': {e.Message}"));
                        return;
                    }

                    downloaded += ContentCatalog.Size(entry);
                }

                bool done = index >= pending.Count;
                Report(statusCallback, new DownloadStatus { TotalBytes = total, DownloadedBytes = downloaded, IsDone = done });
                if (done)
                {
                    Invoke(callback, RequestResult.CreateSuccess());
                }
                else
                {
                    Execute.NextFrame(Step);
                }
            }

            Execute.NextFrame(() =>
            {
                if (pending.Count > 0)
                {
                    Report(statusCallback, new DownloadStatus { TotalBytes = total, DownloadedBytes = 0, IsDone = false });
                    Execute.NextFrame(Step);
                }
                else
                {
                    Step();
                }
            });
        }

        private static void Store(ContentCatalog catalog, JObject entry)
        {
            string key = ContentCatalog.Key(entry);
            ContentCatalog cached = ContentCache.Read(catalog.Id);
            IEnumerable<JObject> kept = cached?.Entries.Where(e => ContentCatalog.Key(e) != key) ?? Enumerable.Empty<JObject>();
            ContentCache.Write(catalog.Id, ContentCatalog.ToJson(kept.Append(entry)));
            catalog.MarkCached(entry);
        }

        private static bool SameEntries(ContentCatalog a, ContentCatalog b)
            => a.Entries.Count == b.Entries.Count && a.Entries.All(b.Holds);

        private static void Fetch(string catalogPath, Action<ContentCatalog, string> done)
        {
            string id = ContentCatalog.IdOf(catalogPath);
            UnityWebRequest request = UnityWebRequest.Get(WithSasToken(catalogPath));
            request.SendWebRequest().completed += _ =>
            {
                try
                {
                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        done(null, $"Failed to download the content catalog {id}: {request.error}");
                    }
                    else if (ContentCatalog.TryParse(id, request.downloadHandler.text, out ContentCatalog catalog, out string error))
                    {
                        done(catalog, null);
                    }
                    else
                    {
                        done(null, error);
                    }
                }
                finally
                {
                    request.Dispose();
                }
            };
        }

        private static string WithSasToken(string url)
        {
            if (_sasTokenProvider == null || !(StartsWith(url, _devUrl) || StartsWith(url, _prodUrl)))
            {
                return url;
            }

            string token = _sasTokenProvider()?.TrimStart('?', '&');
            if (string.IsNullOrEmpty(token))
            {
                return url;
            }

            return url + (url.Contains("?") ? "&" : "?") + token;
        }

        private static bool StartsWith(string url, string prefix)
            => !string.IsNullOrEmpty(prefix) && url.StartsWith(prefix.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

        private static void Invoke<T>(Action<T> callback, T result)
        {
            try
            {
                callback?.Invoke(result);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        private static void Report(Action<DownloadStatus> statusCallback, DownloadStatus status)
        {
            try
            {
                statusCallback?.Invoke(status);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
