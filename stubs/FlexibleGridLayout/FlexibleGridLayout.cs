// Stand-in for FlexibleGridLayout, the community grid LayoutGroup script: keeps its columns, cell size and spacing (no layout pass, as the other layout groups of the stand-in).
using UnityEngine;
using UnityEngine.UI;

public class FlexibleGridLayout : LayoutGroup
{
    public int columns = 1;
    public Vector2 cellSize;
    public Vector2 spacing;

    public override void CalculateLayoutInputVertical()
    {
    }

    public override void SetLayoutHorizontal()
    {
    }

    public override void SetLayoutVertical()
    {
    }
}
