using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Echo.Networking
{
    /// <summary>
    /// The network prefabs of the addressable content: a prefab is loaded the first time it is asked for and kept.
    /// </summary>
    public static class AddressablePunPrefabPool
    {
        private static readonly Dictionary<string, GameObject> _loadedPrefabs = new Dictionary<string, GameObject>();

        public static GameObject GetLoadedPrefabAsset(string prefabId)
        {
            if (_loadedPrefabs.TryGetValue(prefabId, out GameObject prefab) && prefab != null)
            {
                return prefab;
            }

            AsyncOperationHandle<GameObject> handle = Addressables.LoadAssetAsync<GameObject>(prefabId);
            prefab = handle.WaitForCompletion();
            if (handle.Status != AsyncOperationStatus.Succeeded)
            {
                Debug.LogError($"[{nameof(AddressablePunPrefabPool)}] Failed to load prefab {prefabId}: {handle.OperationException?.Message}");
                return null;
            }

            _loadedPrefabs[prefabId] = prefab;
            return prefab;
        }
    }
}
