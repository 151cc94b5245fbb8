// Stand-in for UnityEngine.Rendering.GraphicsSettings and the Universal Render Pipeline asset: the project renders with URP, whose asset keeps its settings.
namespace UnityEngine.Rendering
{
    public abstract class RenderPipelineAsset : ScriptableObject
    {
    }

    public static class GraphicsSettings
    {
        private static Universal.UniversalRenderPipelineAsset _pipeline;

        /// <summary>The project's URP asset (one per player run).</summary>
        public static RenderPipelineAsset currentRenderPipeline
        {
            get
            {
                if (!_pipeline)
                {
                    _pipeline = ScriptableObject.CreateInstance<Universal.UniversalRenderPipelineAsset>();
                    _pipeline.name = "UniversalRenderPipelineAsset";
                }

                return _pipeline;
            }
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public int msaaSampleCount { get; set; } = 1;
    }
}
