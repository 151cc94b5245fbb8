using UnityEngine.ResourceManagement.ResourceProviders;

namespace Echo
{
    public static class SceneInstanceUtility
    {
        /// <summary>
        /// Whether the scene instance holds a loaded scene, as <see cref="SceneInstance.Scene"/>.IsValid() tells.
        /// </summary>
        public static bool IsValid(this SceneInstance sceneInstance)
        {
            return sceneInstance.Scene.IsValid();
        }
    }
}
