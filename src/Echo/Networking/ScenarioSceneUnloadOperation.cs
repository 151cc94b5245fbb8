using System;
using System.Collections;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;

namespace Echo.Networking
{
    /// <summary>
    /// Unloads the interactable and model scenes of a scenario that a <see cref="ScenarioSceneLoadOperation"/> loaded.
    /// </summary>
    public class ScenarioSceneUnloadOperation
    {
        public event Action OnComplete;
        public bool IsDone { get; private set; }
        public float TotalPercentage { get; private set; }

        public ScenarioSceneUnloadOperation(SceneInstance interactableScene, SceneInstance modelScene)
        {
            EchoApp.Coroutine(UnloadScenes(interactableScene, modelScene));
        }

        private IEnumerator UnloadScenes(SceneInstance interactableScene, SceneInstance modelScene)
        {
            SceneInstance[] scenes = { interactableScene, modelScene };
            for (int i = 0; i < scenes.Length; i++)
            {
                if (scenes[i].Scene.IsValid())
                {
                    AsyncOperationHandle<SceneInstance> handle = Addressables.UnloadSceneAsync(scenes[i], true);
                    while (!handle.IsDone)
                    {
                        TotalPercentage = (i + handle.PercentComplete) / scenes.Length;
                        yield return null;
                    }
                }

                TotalPercentage = (i + 1f) / scenes.Length;
            }

            IsDone = true;
            OnComplete?.Invoke();
        }
    }
}
