/*
 * A scene component that stores a model's metadata, set in the inspector, and exposes it
 * read-only: identifier, title, description, image and catalog file names, spectator location,
 * model type and variants. The private enum is turned into the strings "3D" or "2D", and the
 * serialized variant entries are converted into ModelVariant values when read.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Echo.Scenario
{
    public class ModelComponent : MonoBehaviour
    {
        /// <summary>
        /// GeneratableGuid with no argument uses the format "N".
        /// </summary>
        [SerializeField, GeneratableGuid] private string _modelIdentifier;
        [SerializeField] private string _title;
        [SerializeField, Multiline] private string _description;
        [SerializeField] private string _imageFileName;
        [SerializeField] private string _catalogFileName;
        [SerializeField, SpectatorLocation] private string _spectatorLocation;

        [SerializeField] private ModelTypeEnum _modelType;
        [SerializeField] private ModelVariantStruct[] _variants;

        public string ModelIdentifier => _modelIdentifier;
        public string Title => _title;
        public string ImageFileName => _imageFileName;
        public string CatalogFileName => _catalogFileName;
        public string SpecatorLocation => _spectatorLocation;
        public string Description => _description;

        /// <summary>
        /// Only the two enum members produce text. A value outside them, such as a stray serialized
        /// integer, gives an empty string.
        /// </summary>
        public string ModelTypeValue
        {
            get
            {
                return _modelType switch
                {
                    ModelTypeEnum.ThreeDimensional => "3D",
                    ModelTypeEnum.TwoDimensional => "2D",
                    _ => String.Empty
                };
            }
        }

        /// <summary>
        /// Builds a new array on every read, so callers can change it without affecting the
        /// component. A null serialized array gives an empty array rather than null.
        /// </summary>
        public ModelVariant[] Variants
        {
            get
            {
                if (_variants == null)
                {
                    return Array.Empty<ModelVariant>();
                }

                return _variants
                    .Select(mvs => ModelVariantStruct.ToModelVariant(mvs))
                    .ToArray();
            }
        }

        /// <summary>
        /// The inspector form of a variant, which uses the enum so Unity shows the type as a
        /// dropdown. ToModelVariant maps it to the same "3D" and "2D" strings that ModelTypeValue
        /// uses.
        /// </summary>
        [Serializable]
        private struct ModelVariantStruct
        {
            public string modelIdentifier;
            public ModelTypeEnum modelType;

            public static ModelVariant ToModelVariant(ModelVariantStruct mvs)
            {
                var modelVariant = new ModelVariant
                {
                    modelIdentifier = mvs.modelIdentifier
                };

                modelVariant.modelType = mvs.modelType switch
                {
                    ModelTypeEnum.ThreeDimensional => "3D",
                    ModelTypeEnum.TwoDimensional => "2D",
                    _ => String.Empty
                };

                return modelVariant;
            }
        }

        private enum ModelTypeEnum
        {
            /// <summary>
            /// InspectorName sets the label the Unity inspector shows for each member.
            /// </summary>
            [InspectorName("3D")] ThreeDimensional,
            [InspectorName("2D")] TwoDimensional
        }
    }
}
