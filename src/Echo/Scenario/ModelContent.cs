/*
 * Serializable model description with a title, description, image and catalog file names, a type
 * and variants.
 */
using System;
using UnityEngine;

namespace Echo.Scenario
{
    [Serializable]
    public struct ModelContent
    {
        public string title;
        public string description;
        public string imageFileName;
        public string catalogFileName;
        public string modelType;

        [Tooltip("Expected format: posX,posY,posZ,rotY")]
        public string spectatorLocation;
        /// <summary>
        /// Each variant carries its own model identifier and model type.
        /// </summary>
        public ModelVariant[] variants;
    }
}
