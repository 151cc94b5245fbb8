using System;
using OpenUtility.Data;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Echo.Platform.Systems
{
    /// <summary>
    /// Loads addressable prefabs ahead of time so that they are ready when a scenario instantiates them.
    /// </summary>
    public class AddressablePrefabPreloader : MonoBehaviour
    {
        private AsyncOperationHandle<GameObject> _handle;

        public void ReInitialize()
        {
            if (_handle.IsValid())
            {
                Addressables.Release(_handle);
            }

            _handle = default;
        }

        public void PreloadPrefabAsset(string key, Action<RequestResult> callback)
        {
            _handle = Addressables.LoadAssetAsync<GameObject>(key);
            _handle.Completed += handle =>
            {
                if (handle.Status == AsyncOperationStatus.Succeeded)
                {
                    callback?.Invoke(RequestResult.CreateSuccess());
                }
                else
                {
                    Debug.LogError($"[AddressablePrefabPreloader] Failed to preload {key}: {handle.OperationException?.Message}");
                    callback?.Invoke(RequestResult.CreateError(handle.OperationException?.Message));
                }
            };
        }

        private void OnDestroy()
        {
            ReInitialize();
        }
    }
}
