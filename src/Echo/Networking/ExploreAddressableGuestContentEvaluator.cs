/*
 * Works out whether the guest's addressable content matches what is expected, as a coroutine yield
 * instruction that keeps waiting until a result exists. Construction starts an asynchronous
 * callback chain right away. With a connection, an already-loaded catalog is checked for updated
 * catalogs and then for download size. Otherwise the catalog is downloaded and the outcome depends
 * on the account type. Without a connection, the catalog is loaded and then the content is loaded.
 * Every branch ends by setting the shared tri-state result, and every failure sets it to mismatch.
 */
using System;
using Echo.Platform.Systems;
using OpenUtility.Data;
using OpenUtility.Data.Addressable;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Echo.Networking
{
    public class ExploreAddressableGuestContentEvaluator : CustomYieldInstruction
    {
        private readonly UserInOrganization _user;
        private readonly AddressableContentSystem _addressableContent;
        private readonly ConnectionSystem _connectionSystem;

        /// <summary>
        /// Tri-state result: null means evaluation is still pending, true means a mismatch or a
        /// failure, and false means the content is up to date.
        /// </summary>
        private bool? _contentMismatch;

        /// <summary>
        /// A coroutine yielding this instance resumes only once some callback has assigned a value.
        /// </summary>
        public override bool keepWaiting => _contentMismatch == null;
        /// <summary>
        /// Reads false both while the result is pending and when content is up to date, so callers
        /// should check it only after waiting finishes.
        /// </summary>
        public bool ContentMismatch => _contentMismatch.HasValue && _contentMismatch.Value;

        public ExploreAddressableGuestContentEvaluator(UserInOrganization user)
        {
            _user = user;
            _addressableContent = EchoExplore.addressables;
            _connectionSystem = EchoExplore.connection;

            // Evaluation starts inside the constructor, so no separate start call is needed.
            EvaluateContent();
        }

        private void EvaluateContent()
        {
            if (_connectionSystem.HasConnection)
            {
                OnEvaluateContentWithConnection();
            }
            else
            {
                OnEvaluateContentWithoutConnection();
            }
        }

        private void OnEvaluateContentInWebGL()
        {
            var contentCatalogPath = AddressableContentSystem.GetDefaultCatalogPath(_user);
            
            if (AddressableContent.IsContentCatalogLoaded(contentCatalogPath))
            {
                _contentMismatch = false;
                return;
            }
            
            _addressableContent.DownloadContentCatalog(_user, OnAddressableContentCatalogDownloaded);
        }

        private void OnEvaluateContentWithConnection()
        {
            var contentCatalogPath = AddressableContentSystem.GetDefaultCatalogPath(_user);

            if (AddressableContent.IsContentCatalogLoaded(contentCatalogPath))
            {
                Debug.Log("Content catalog already loaded. Checking for updates...");
                // An already-loaded catalog is checked for updated catalogs first. Any updated
                // catalog counts as a mismatch, and none leads on to the download-size check.
                AddressableContentManager.GetUpdatedCatalogs(OnUpdatedCatalogRetrievalFinished);
            }
            else
            {
                Debug.Log("Content catalog not loaded. Downloading content catalog...");
                _addressableContent.DownloadContentCatalog(_user, OnAddressableContentCatalogDownloaded);
            }
        }

        private void OnEvaluateContentWithoutConnection()
        {
            Debug.Log("No connection. Loading addressable content catalog...");
            // Without a connection, the catalog is loaded instead of downloaded, and success
            // continues straight to loading the content.
            _addressableContent.LoadContentCatalog(_user, OnAddressableContentCatalogLoaded);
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
                Debug.LogError($"Failed to load content catalog: {result.error}");
                OnContentUpdateFailed(result.error);
            }
        }

        private void LoadAddressableContent()
        {
            AddressableContentManager.DownloadContent(OnAddressableContentLoadFinished);
        }

        private void OnAddressableContentLoadFinished(RequestResult result)
        {
            if (result.success)
            {
                Debug.Log("Loaded addressable content. No content mismatch.");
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
                
                // Team and AI-development accounts check the download size. Accounts allowed to
                // use AI features report a mismatch when the AI public catalog is not loaded or
                // has no storage info. All other accounts finish immediately with no mismatch and
                // no content load.
                if (_user.IsTeamAccount() || _user.IsAIDevelopmentAccount())
                {
                    AddressableContentManager.GetDownloadSize(OnAddressableContentDownloadSizeReceived);
                }
                else if (EchoApp.CanUseAIFeatures())
                {
                    var contentSystem = EchoApp.GetSharedSystem<ContentSystem>(false);
                    
                    if (contentSystem.publicStorageInfo.TryGetValue(PublicContentType.AI, out var storageInfo))
                    {
                        string catalogPath = AddressableContentSystem.GetCatalogPath(storageInfo.storageUrl, storageInfo.storageName);
                        // A mismatch here means only that the AI catalog path is not loaded yet.
                        _contentMismatch = !AddressableContent.IsContentCatalogLoaded(catalogPath);
                    }
                    else
                    {
                        _contentMismatch = true;
                    }
                }
                else
                {
                    _contentMismatch = false;
                }
            }
            else
            {
                Debug.LogError("Failed to download content catalog: " + result.error);
                OnContentUpdateFailed(result.error);
            }
        }

        private void OnAddressableContentDownloadSizeReceived(DataRequestResult<long?> result)
        {
            if (result.success)
            {
                // A non-null size means content is waiting to download, which counts as a
                // mismatch. A null size means nothing is pending, so the content is loaded and the
                // result is decided by that load.
                if (result.data != null)
                {
                    Debug.Log($"Available content to download found (Byte Size: {result.data.Value}). Content mismatch...");
                    _contentMismatch = true;
                }
                else
                {
                    Debug.Log("No available content to download. Content up to date. Loading addressable content...");
                    LoadAddressableContent();
                }
            }
            else
            {
                Debug.LogError($"Failed to receive download size: {result.error}");
                OnContentUpdateFailed(result.error);
            }
        }

        private void OnUpdatedCatalogRetrievalFinished(DataRequestResult<string[]> result)
        {
            if (result.success)
            {
                // An empty list of updated catalogs leads to the download-size check; one or more
                // updated catalogs ends evaluation as a mismatch.
                if (result.data.Length == 0)
                {
                    Debug.Log("No updated catalogs found. Checking addressable content update...");
                    AddressableContentManager.GetDownloadSize(OnAddressableContentDownloadSizeReceived);
                }
                else
                {
                    _contentMismatch = true;
                }
            }
            else
            {
                Debug.LogError($"Failed to receive updated catalogs: {result.error}");
                OnContentUpdateFailed(result.error);
            }
        }

        /// <summary>
        /// Every failure path ends here, so a failed request completes the wait and reports the
        /// same outcome as a genuine content mismatch.
        /// </summary>
        private void OnContentUpdateFailed(string reason)
        {
            _contentMismatch = true;
        }
    }
   
}
