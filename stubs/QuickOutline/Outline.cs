// Stand-in for QuickOutline's Outline component: an outline around a mesh that holds its mode, colour and width and is shown while enabled (nothing is drawn).
using UnityEngine;

[DisallowMultipleComponent]
public class Outline : MonoBehaviour
{
    public enum Mode
    {
        OutlineAll,
        OutlineVisible,
        OutlineHidden,
        OutlineAndSilhouette,
        SilhouetteOnly
    }

    [SerializeField]
    private Mode outlineMode = Mode.OutlineAll;

    [SerializeField]
    private Color outlineColor = Color.white;

    [SerializeField, Range(0f, 10f)]
    private float outlineWidth = 2f;

    public Mode OutlineMode
    {
        get => outlineMode;
        set => outlineMode = value;
    }

    public Color OutlineColor
    {
        get => outlineColor;
        set => outlineColor = value;
    }

    public float OutlineWidth
    {
        get => outlineWidth;
        set => outlineWidth = value;
    }
}
