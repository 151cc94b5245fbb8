/*
 * Loads a scenario's scenes additively through Addressables and reports progress, completion or
 * failure to listeners. The constructor starts one of two coroutines, chosen by whether the model
 * is 2D. The 2D path loads only the model scene. The 3D path loads the interactable scene first
 * and the model scene only after it succeeds. Each path sets IsDone, sets Failed if a load fails,
 * and raises OnComplete or OnFailure exactly once. A scene that was not loaded is reported as a
 * default SceneInstance.
 */
using System.Collections;
using Echo.Scenario;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

namespace Echo.Networking
{
    public class ScenarioSceneLoadOperation
    {
        public delegate void SceneLoadCompleted(SceneInstance interactableSceneInstance,
            SceneInstance modelSceneInstance);

        public delegate void SceneLoadFailed(SceneInstance interactableSceneInstance,
            SceneInstance modelSceneInstance);

        public event SceneLoadCompleted OnComplete;
        public event SceneLoadFailed OnFailure;
        public float InteractableSceneLoadPercentage { get; private set; }
        public float ModelSceneLoadPercentage { get; private set; }
        public bool IsDone { get; private set; }
        public bool Failed { get; private set; }

        /// <summary>
        /// The average of the two scene progress values. For example, an interactable scene at 1.0
        /// and a model scene at 0.4 give 0.7.
        /// </summary>
        public float TotalPercentage => (InteractableSceneLoadPercentage + ModelSceneLoadPercentage) * 0.5f;
        private readonly ScenarioLoadInfo _loadInfo;

        public ScenarioSceneLoadOperation(ScenarioLoadInfo loadInfo)
        {
            _loadInfo = loadInfo;
            // The chosen coroutine starts right away, but each one waits a frame before loading,
            // so events subscribed just after construction still receive its outcome.
            EchoApp.Coroutine(_loadInfo.model.Is2D() ? LoadScenariosForTwoDimensionalModel() : LoadScenesForThreeDimensionalModel());
        }

        /// <summary>
        /// Two dimensional models do not have interactable scenes, so only scene essentially has to be loaded.
        /// </summary>
        private IEnumerator LoadScenariosForTwoDimensionalModel()
        {
            yield return null;
            // The key is built from the load info, and the scene loads additively with activation
            // on load.
            var modelCatalogSceneKey = ContentSystem.GetFullCatalogModelSceneKey(_loadInfo);
            var modelSceneLoadHandle = Addressables.LoadSceneAsync(modelCatalogSceneKey, LoadSceneMode.Additive, true);

            // The progress value is sampled once per frame until the handle reports done.
            while (!modelSceneLoadHandle.IsDone)
            {
                ModelSceneLoadPercentage = modelSceneLoadHandle.PercentComplete;
                yield return null;
            }

            if (modelSceneLoadHandle.Status == AsyncOperationStatus.Failed)
            {
                Debug.LogError("Loading model scene failed");
                IsDone = true;
                Failed = true;
                // Both arguments are default instances because no scene was loaded.
                OnFailure?.Invoke(new SceneInstance(), new SceneInstance());
                yield break;
            }

            IsDone = true;
            // The interactable slot is a default instance, since a 2D model has no interactable
            // scene.
            OnComplete?.Invoke(new SceneInstance(), modelSceneLoadHandle.Result);
        }

        /// <summary>
        /// Loads interactable scene first and then the model scene after the interactable scene is loaded.
        /// This is to prevent problems with light mapping when the model scene contents are only in the child scenes and
        /// get switched while the scene lighting is still being calculated.
        /// </summary>
        private IEnumerator LoadScenesForThreeDimensionalModel()
        {
            yield return null;
            var interactableCatalogSceneKey = ContentSystem.GetFullCatalogInteractableSceneKey(_loadInfo);
            var interactableSceneLoadHandle =
                Addressables.LoadSceneAsync(interactableCatalogSceneKey, LoadSceneMode.Additive, true);

            while (!interactableSceneLoadHandle.IsDone)
            {
                InteractableSceneLoadPercentage = interactableSceneLoadHandle.PercentComplete;
                yield return null;
            }

            // If the interactable scene fails, the model scene is never requested.
            if (interactableSceneLoadHandle.Status == AsyncOperationStatus.Failed)
            {
                Debug.LogError("Loading interactable scene failed");
                IsDone = true;
                Failed = true;
                OnFailure?.Invoke(new SceneInstance(), new SceneInstance());
                yield break;
            }

            var modelCatalogSceneKey = ContentSystem.GetFullCatalogModelSceneKey(_loadInfo);
            var modelSceneLoadHandle = Addressables.LoadSceneAsync(modelCatalogSceneKey, LoadSceneMode.Additive, true);

            while (!modelSceneLoadHandle.IsDone)
            {
                ModelSceneLoadPercentage = modelSceneLoadHandle.PercentComplete;
                yield return null;
            }

            if (modelSceneLoadHandle.Status == AsyncOperationStatus.Failed)
            {
                Debug.LogError("Loading model scene failed");
                IsDone = true;
                Failed = true;
                // The interactable scene that already loaded is still passed to listeners, while
                // the model slot is a default instance.
                OnFailure?.Invoke(interactableSceneLoadHandle.Result, new SceneInstance());
                yield break;
            }

            IsDone = true;
            // Both scene results are passed to listeners, interactable scene first.
            OnComplete?.Invoke(interactableSceneLoadHandle.Result, modelSceneLoadHandle.Result);
        }
    }
}
