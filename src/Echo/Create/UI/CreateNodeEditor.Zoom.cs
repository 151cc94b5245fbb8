using UnityEngine;

namespace Echo.Create.UI
{
    public partial class CreateNodeEditor
    {
        /// <summary>
        /// Scales the node grid one step in (direction 1) or out (direction -1), no smaller than the scale at which
        /// the grid still fills the viewport and no larger than its original size.
        /// </summary>
        private void ZoomGrid(int direction)
        {
            float currentScale = _nodeGrid.localScale.x;
            float targetScale = Mathf.Clamp(currentScale + direction * GRID_ZOOM_STEP, CalculateMinGridScale(), GRID_MAX_SCALE);

            if (Mathf.Approximately(currentScale, targetScale))
            {
                return;
            }

            _leanTweenZoomId = LeanTween.scale(_nodeGrid, new Vector3(targetScale, targetScale, 1f), GRID_ZOOM_TIME).id;
        }
    }
}
