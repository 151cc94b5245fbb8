using System;
using System.Collections.Generic;
using UnityEngine;

namespace Echo.Shared.Settings
{
    /// <summary>
    /// The environments that the character and environment previews can show, per model.
    /// Loaded from the public content; settings loaded later add the environments they have on top.
    /// </summary>
    [CreateAssetMenu(fileName = "EnvironmentPreviewSettings", menuName = "Echo/Environment Preview Settings")]
    public class EnvironmentPreviewSettings : ScriptableObject
    {
        [Serializable]
        public struct EnvironmentPreset
        {
            public string modelId;
            public Cubemap cubeMap;
            public int rotation;
        }

        [SerializeField]
        private List<EnvironmentPreset> _environmentPresets = new List<EnvironmentPreset>();

        public void Add(EnvironmentPreviewSettings settings)
        {
            foreach (EnvironmentPreset preset in settings._environmentPresets)
            {
                if (!_environmentPresets.Exists(existing => existing.modelId == preset.modelId))
                {
                    _environmentPresets.Add(preset);
                }
            }
        }
    }
}
