/*
 * Keeps a serialized array of skybox environments, each tying a material, texture, HDRI flag and
 * bake exposure to a model identifier, and finds one by exact identifier match. A configuration
 * can become a ModelData record of type "2D", titled from displayName and using the texture name
 * as image file, with empty strings and no variants elsewhere.
 */
using Echo.Scenario;
using UnityEngine;

namespace Echo.Platform
{
    [System.Serializable]
    public struct SkyBoxEnvironmentConfiguration
    {
        public string displayName;
        public string modelIdentifier;
        public Material skyBoxMaterial;
        public Texture2D texture;
        public bool isHDRI;
        public float bakeExposure;

        public bool IsValid()
        {
            return !string.IsNullOrEmpty(modelIdentifier);
        }
        
        public ModelData ToModelData()
        {
            var modelData = new ModelData();
            modelData.modelIdentifier = modelIdentifier;

            var modelContent = new ModelContent();
            modelContent.title = displayName;
            modelContent.description = string.Empty;
            // A texture must be assigned; with none, reading its name throws.
            modelContent.imageFileName = texture.name;
            modelContent.catalogFileName = string.Empty;
            modelContent.spectatorLocation = string.Empty;
            modelContent.modelType = "2D";
            modelContent.variants = System.Array.Empty<ModelVariant>();
            modelData.modelContent = modelContent;

            return modelData;
        }
    }
    
    [CreateAssetMenu(fileName = "SkyBoxEnvironmentDataSet", menuName = "Scriptable Objects/SkyBoxEnvironmentDataSet")]
    public class SkyBoxEnvironmentDataSet: ScriptableObject
    {
        [SerializeField]
        private SkyBoxEnvironmentConfiguration[] _environments;

        public SkyBoxEnvironmentConfiguration GetEnvironmentConfiguration(string modelIdentifier)
        {
            foreach (var config in _environments)
            {
                if (config.modelIdentifier == modelIdentifier)
                {
                    return config;
                }
            }

            // A miss returns the default struct, whose null modelIdentifier makes IsValid return
            // false, so callers can test the result that way.
            return default;
        }
    }
}
