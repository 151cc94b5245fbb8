// Stand-in for UnityEngine.ResourceManagement: the ResourceManager that makes completed operations, and SceneInstance for scenes loaded by address.
using System;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;

namespace UnityEngine.ResourceManagement
{
    public class ResourceManager
    {
        /// <summary>An operation that is done already: succeeded when errorMsg is null or empty, else failed with that message.</summary>
        public AsyncOperationHandle<TObject> CreateCompletedOperation<TObject>(TObject result, string errorMsg)
        {
            var operation = new ResourceOperation<TObject> { DebugName = "CompletedOperation" };
            if (string.IsNullOrEmpty(errorMsg))
            {
                operation.Succeed(result);
            }
            else
            {
                operation.Fail(new Exception(errorMsg), result);
            }

            return new AsyncOperationHandle<TObject>(operation);
        }
    }
}

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    public struct SceneInstance : IEquatable<SceneInstance>
    {
        private Scene _scene;

        internal SceneInstance(Scene scene) => _scene = scene;

        public Scene Scene => _scene;

        public bool Equals(SceneInstance other) => _scene == other._scene;

        public override bool Equals(object obj) => obj is SceneInstance other && Equals(other);

        public override int GetHashCode() => _scene.GetHashCode();
    }
}
