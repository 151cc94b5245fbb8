/*
 * Sets a shared material's cubemap texture and rotation from the preset that matches a model id,
 * falling back to the first preset. It remembers the last id that matched a preset, so
 * RestoreSelectedEnvironment can reapply it after ShowDefaultEnvironment.
 */
using UnityEngine;
using System.Linq;

/// <summary>
/// Responsible for changing the environment in the background preview of the character selection menu.
/// </summary>
public class EnvironmentPreviewManager : MonoBehaviour
{
    [Header("Materials")]
    [SerializeField] Material _environmentMaterial;

    [Header("Textures")]
    [SerializeField] EnvironmentPreset[] _environmentPresets;

    private string _currentModelId;

    [System.Serializable]
    private struct EnvironmentPreset
    {
        public string modelId;
        public Cubemap cubeMap;
        public int rotation;

        public bool IsDefault()
        {
            return string.IsNullOrEmpty(modelId);
        }
    }

    private const string TEXTURE_PROPERTY_NAME = "_Tex";

    public void SelectEnvironment(string modelIdentifier)
    {
        // When nothing matches, FirstOrDefault returns a default struct whose modelId is null.
        // IsDefault catches that on the next line, and the first preset is used instead.
        var preset = string.IsNullOrEmpty(modelIdentifier) ? _environmentPresets[0] : _environmentPresets.FirstOrDefault(e => e.modelId == modelIdentifier);
        if (preset.IsDefault()) preset = _environmentPresets[0];
        _environmentMaterial.SetTexture(TEXTURE_PROPERTY_NAME, preset.cubeMap);
        _environmentMaterial.SetFloat("_Rotation", preset.rotation);

        // Falling back leaves the remembered id unchanged, so a later restore returns to the last
        // real environment. Before any match it is null, and restore shows the first preset.
        if (!preset.IsDefault())
        {
            _currentModelId = modelIdentifier;
        }
    }

    public void ShowDefaultEnvironment()
    {
        SelectEnvironment(string.Empty);
    }

    public void RestoreSelectedEnvironment()
    {
        SelectEnvironment(_currentModelId);
    }
}
