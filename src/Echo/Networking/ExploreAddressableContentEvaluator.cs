/*
 * A yield instruction that decides whether the locally usable addressable content differs from
 * what the server offers. The constructor starts a chain of callbacks that ends by setting
 * _contentMismatch. A coroutine waiting on it resumes once that value exists and then reads
 * ContentMismatch. Online, it checks for updated catalogs or downloads the catalog and compares
 * the download size; offline, it loads the cached catalog and the content. Any failure along the
 * way is reported as a mismatch.
 */
using System.Linq;
using Echo.Platform.Systems;
using Echo.Shared.Api;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Echo.Networking
{
    public class ExploreAddressableContentEvaluator : CustomYieldInstruction
    {
        private readonly UserInOrganization _user;
        private readonly AddressableContentSystem _addressableContent;
        private readonly ConnectionSystem _connectionSystem;
        /// <summary>
        /// Null while evaluation runs; true for a mismatch or any failure, false once current
        /// content has loaded.
        /// </summary>
        private bool? _contentMismatch;
        public override bool keepWaiting => !_contentMismatch.HasValue;
        /// <summary>
        /// Reads false while still waiting, so it is only meaningful after keepWaiting turns false.
        /// </summary>
        public bool ContentMismatch => _contentMismatch.HasValue && _contentMismatch.Value;
        
        
        public ExploreAddressableContentEvaluator(UserInOrganization user)
        {
            _user = user;
            _addressableContent = EchoExplore.addressables;
            _connectionSystem = EchoExplore.connection;
            // Evaluation begins in the constructor, so creating the object is enough to start the
            // requests.
            EvaluateContent();
        }

        private void EvaluateContent()
        {
            // There are three paths. Online with a loaded catalog checks for updated catalogs;
            // online without one downloads the catalog first; offline loads it from the local
            // cache. The online paths then check the download size, while the offline path goes
            // straight to loading content.
            if (_connectionSystem.HasConnection)
            {
                string catalogPath = AddressableContentSystem.GetDefaultCatalogPath(_user);
                if (AddressableContent.IsContentCatalogLoaded(catalogPath))
                {
                    Debug.Log("Content catalog already loaded. Checking for updates...");
                    _addressableContent.GetUpdatedCatalogs(OnUpdatedCatalogRetrievalFinished);
                }
                else
                {
                    Debug.Log("Content catalog not loaded. Downloading content catalog...");
                    // Load the content catalog if not already loaded
                    _addressableContent.DownloadContentCatalog(_user, OnAddressableContentCatalogDownloaded);
                }
            }
            else
            {
                Debug.Log("No connection. Loading addressable content catalog...");
                // No Connection. Load the content catalog from local cache.
                _addressableContent.LoadContentCatalog(_user, OnAddressableContentCatalogLoaded);
            }
        }
        
        private void OnAddressableContentCatalogLoaded(RequestResult result)
        {
            if (result.success)
            {
                Debug.Log("Loaded content catalog. Loading addressable content...");
                LoadAddressableContent();
            }
            else
            {
                Debug.LogError("Failed to load content catalog: " + result.error);
                OnContentUpdateFailed(result.error);
            }
        }

        private void LoadAddressableContent()
        {
            // No progress callback is passed; only the completion result is used.
            _addressableContent.DownloadContent((System.Action<DownloadStatus>)null, OnAddressableContentLoadFinished);
        }
        
        private void OnAddressableContentLoadFinished(RequestResult result)
        {
            if (result.success)
            {
                Debug.Log("Loaded addressable content. No content mismatch.");
                // This is the only place a false result is set, so every path that ends without a
                // mismatch passes through loading the content.
                _contentMismatch = false;
            }
            else
            {
                Debug.LogError("Failed to load addressable content: " + result.error);
                OnContentUpdateFailed(result.error);
            }
        }
        
        private void OnAddressableContentCatalogDownloaded(RequestResult result)
        {
            if (result.success)
            {
                Debug.Log("Downloaded content catalog. Checking addressable content update...");
                _addressableContent.GetDownloadSize(OnAddressableContentDownloadSizeReceived);
            }
            else
            {
                Debug.LogError("Failed to download content catalog: " + result.error);
                OnContentUpdateFailed(result.error);
            }
        }
        
        private void OnAddressableContentDownloadSizeReceived(DataRequestResult<long?> result)
        {
            if (!result.success)
            {
                Debug.LogError("Failed to receive download size: " + result.error);
                OnContentUpdateFailed(result.error);
                return;
            }

            long? downloadSize = result.data;
            // A non-null size, even 0, counts as available content and a mismatch; only a null
            // size means the content is up to date.
            if (downloadSize.HasValue)
            {
                // Content mismatch / needs update
                Debug.Log($"Available content to download found (Byte Size: {downloadSize.Value}). Content mismatch...");
                _contentMismatch = true;
            }
            else
            {
                Debug.Log("No available content to download. Content up to date. Loading addressable content...");
                // Load current content
                LoadAddressableContent();
            }
        }
        
        private void OnUpdatedCatalogRetrievalFinished(DataRequestResult<string[]> result)
        {
            if (!result.success)
            {
                Debug.LogError("Failed to receive updated catalogs: " + result.error);
                OnContentUpdateFailed(result.error);
                return;
            }
            
            // Any updated catalog counts as a mismatch without a size check; none falls through to
            // the size check, the same as after a fresh catalog download.
            if (result.data.Length == 0)
            {
                Debug.Log("No updated catalogs found. Checking addressable content update...");
                _addressableContent.GetDownloadSize(OnAddressableContentDownloadSizeReceived);
            }
            else
            {
                // There is updated catalogs. Content mismatch.
                _contentMismatch = true;
            }
        }
        
        private void OnContentUpdateFailed(string reason)
        {
            // The caller has already logged the reason; the failure resolves the wait as a
            // mismatch, so a waiting coroutine does not wait forever.
            _contentMismatch = true;
        }
    }
}
