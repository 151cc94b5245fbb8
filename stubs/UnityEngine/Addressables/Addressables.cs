// Stand-in for UnityEngine.AddressableAssets: assets and scenes loaded by address from the registered locators; an unknown address fails its handle with InvalidKeyException.
using System;
using System.Collections.Generic;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

namespace UnityEngine.AddressableAssets
{
    public class InvalidKeyException : Exception
    {
        public InvalidKeyException(object key) : this(key, typeof(object))
        {
        }

        public InvalidKeyException(object key, Type type)
        {
            Key = key;
            Type = type;
        }

        public object Key { get; }

        public Type Type { get; }

        public override string Message => $"{base.Message}, Key={Key}, Type={Type}";
    }

    public static class Addressables
    {
        private static readonly ResourceManager _resourceManager = new ResourceManager();
        private static readonly ResourceLocationMap _registered = new ResourceLocationMap("StandInRegistrations");
        private static readonly List<IResourceLocator> _locators = new List<IResourceLocator>();

        public static ResourceManager ResourceManager => _resourceManager;

        public static IEnumerable<IResourceLocator> ResourceLocators => _locators.ToArray();

        public static void AddResourceLocator(IResourceLocator locator)
        {
            if (!_locators.Contains(locator))
            {
                _locators.Add(locator);
            }
        }

        public static void RemoveResourceLocator(IResourceLocator locator) => _locators.Remove(locator);

        /// <summary>Stand-in only: makes the asset loadable at the address, as a content catalog entry would.</summary>
        public static void RegisterAsset(string key, object asset)
            => _registered.Add(new AddressEntry { Key = key, LoadAsset = _ => asset });

        /// <summary>Stand-in only: makes the address load as a scene of that name, as a content catalog entry would.</summary>
        public static void RegisterScene(string key) => _registered.Add(new AddressEntry { Key = key, IsScene = true });

        /// <summary>A new player run starts with no addresses registered.</summary>
        internal static void Reset()
        {
            _registered.Clear();
            _locators.Clear();
        }

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            AddressEntry entry = Find(key);
            var operation = new ResourceOperation<TObject> { DebugName = $"Resource<{typeof(TObject).Name}>({key})", TotalBytes = entry?.DownloadSize ?? 0 };
            operation.Load = () =>
            {
                if (operation.IsDone)
                {
                    return;
                }

                object asset = entry == null || entry.IsScene ? null : entry.LoadAsset(typeof(TObject));
                if (asset is TObject result)
                {
                    operation.Succeed(result);
                }
                else
                {
                    operation.Fail(new InvalidKeyException(key, typeof(TObject)));
                }
            };
            EngineLoop.Schedule(operation.Load);
            return new AsyncOperationHandle<TObject>(operation);
        }

        public static AsyncOperationHandle<SceneInstance> LoadSceneAsync(object key, LoadSceneMode loadMode = LoadSceneMode.Single, bool activateOnLoad = true, int priority = 100)
        {
            AddressEntry entry = Find(key);
            var operation = new ResourceOperation<SceneInstance> { DebugName = $"Scene({key})", TotalBytes = entry?.DownloadSize ?? 0 };
            EngineLoop.Schedule(() =>
            {
                if (entry == null || !entry.IsScene)
                {
                    operation.Fail(new InvalidKeyException(key, typeof(SceneInstance)));
                    return;
                }

                Scene scene = SceneManager.Load(entry.Key, loadMode);
                operation.Succeed(new SceneInstance(scene));
            });
            return new AsyncOperationHandle<SceneInstance>(operation);
        }

        public static AsyncOperationHandle<SceneInstance> UnloadSceneAsync(SceneInstance scene, bool autoReleaseHandle = true)
        {
            var operation = new ResourceOperation<SceneInstance> { DebugName = $"UnloadScene({scene.Scene.name})" };
            if (!scene.Scene.IsValid() || !scene.Scene.isLoaded)
            {
                string message = $"Addressables.UnloadSceneAsync() - Cannot find handle for scene {scene}";
                Debug.LogWarning(message);
                EngineLoop.Schedule(() => operation.Fail(new Exception(message), scene));
                return new AsyncOperationHandle<SceneInstance>(operation);
            }

            SceneManager.UnloadSceneAsync(scene.Scene).completed += _ =>
            {
                operation.Succeed(scene);
                if (autoReleaseHandle)
                {
                    operation.Released = true;
                }
            };
            return new AsyncOperationHandle<SceneInstance>(operation);
        }

        public static AsyncOperationHandle<SceneInstance> UnloadSceneAsync(AsyncOperationHandle<SceneInstance> handle, bool autoReleaseHandle = true)
            => UnloadSceneAsync(handle.Result, autoReleaseHandle);

        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) => handle.Release();

        public static void Release(AsyncOperationHandle handle) => handle.Release();

        internal static AddressEntry Find(object key)
        {
            string address = key as string ?? key?.ToString();
            if (address == null)
            {
                return null;
            }

            if (_registered.TryGet(address, out AddressEntry entry))
            {
                return entry;
            }

            foreach (IResourceLocator locator in _locators)
            {
                if (locator is ResourceLocationMap map && map.TryGet(address, out entry))
                {
                    return entry;
                }
            }

            return null;
        }
    }
}
