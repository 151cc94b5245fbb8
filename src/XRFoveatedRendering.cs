/*
 * Logs one warning at start; the level is exposed in the inspector with a 0 to 4 range.
 */
using UnityEngine;

public class XRFoveatedRendering : MonoBehaviour
{
    [Range(0, 4)]
    public int level = 4;
    private void Start()
    {
        Debug.LogWarning("Foveated rendering is not supported on this platform.");
    }
}
