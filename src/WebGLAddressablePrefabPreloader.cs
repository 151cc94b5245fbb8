/*
 * Holds a static HasLoadedPrefabs flag that starts true; only this class can set it.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

public class WebGLAddressablePrefabPreloader : MonoBehaviour
{
    public static bool HasLoadedPrefabs { get; private set; } = true;
}
