using System;

namespace Echo.Scenario
{
    /// <summary>
    /// A model (environment) of the organisation that scenarios take place in.
    /// </summary>
    [Serializable]
    public struct ModelData : IEquatable<ModelData>
    {
        public string modelIdentifier;
        public ModelContent modelContent;

        public bool IsValid()
        {
            return !string.IsNullOrEmpty(modelIdentifier);
        }

        public bool Is2D()
        {
            return modelContent.modelType == ModelType.TwoDimensional;
        }

        public bool HasVariants()
        {
            return modelContent.variants != null && modelContent.variants.Length > 0;
        }

        public bool Equals(ModelData other)
        {
            return modelIdentifier == other.modelIdentifier;
        }

        public override bool Equals(object obj)
        {
            return obj is ModelData other && Equals(other);
        }

        public override int GetHashCode()
        {
            return modelIdentifier != null ? modelIdentifier.GetHashCode() : 0;
        }
    }
}
