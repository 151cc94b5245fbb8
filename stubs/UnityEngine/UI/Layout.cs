// Stand-in for UnityEngine.UI layout and scrolling (LayoutElement, LayoutGroup and its subclasses, AspectRatioFitter, ScrollRect, GraphicRaycaster) and UnityEngine.RectOffset: settings held in memory, scroll positions computed from the rects.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>Not marked serializable: an instantiated copy of a layout group shares its padding object.</summary>
    public class RectOffset
    {
        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left { get; set; }

        public int right { get; set; }

        public int top { get; set; }

        public int bottom { get; set; }

        public int horizontal => left + right;

        public int vertical => top + bottom;
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour
    {
        public virtual bool ignoreLayout { get; set; }

        public virtual float minHeight { get; set; } = -1f;

        public virtual float preferredHeight { get; set; } = -1f;

        public virtual float flexibleHeight { get; set; } = -1f;
    }

    /// <summary>
    /// Base of the layout groups. The stand-in runs no layout pass of its own (nothing is rebuilt per frame); a subclass computes
    /// its input from rectChildren and places children with SetChildAlongAxis, as in Unity.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        private RectOffset _padding = new RectOffset();
        private readonly List<RectTransform> _rectChildren = new List<RectTransform>();

        public RectOffset padding
        {
            get => _padding;
            set => _padding = value;
        }

        protected RectTransform rectTransform => transform as RectTransform;

        protected List<RectTransform> rectChildren => _rectChildren;

        /// <summary>Collects the active RectTransform children that take part in layout.</summary>
        public virtual void CalculateLayoutInputHorizontal()
        {
            _rectChildren.Clear();
            for (int i = 0; i < transform.childCount; i++)
            {
                if (!(transform.GetChild(i) is RectTransform child) || !child.gameObject.activeInHierarchy)
                {
                    continue;
                }

                LayoutElement element = child.GetComponent<LayoutElement>();
                if (element != null && element.enabled && element.ignoreLayout)
                {
                    continue;
                }

                _rectChildren.Add(child);
            }
        }

        public abstract void CalculateLayoutInputVertical();

        public abstract void SetLayoutHorizontal();

        public abstract void SetLayoutVertical();

        /// <summary>Sizes the child along the axis (0 horizontal, 1 vertical) and places it at pos from this rect's left (or top) edge.</summary>
        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size)
        {
            if (rect == null)
            {
                return;
            }

            Rect parentRect = rectTransform.rect;
            Vector2 sizeDelta = rect.sizeDelta;
            Vector2 anchoredPosition = rect.anchoredPosition;
            if (axis == 0)
            {
                sizeDelta.x = size;
                anchoredPosition.x = parentRect.xMin + pos + size * rect.pivot.x;
            }
            else
            {
                sizeDelta.y = size;
                anchoredPosition.y = parentRect.yMax - pos - size * (1f - rect.pivot.y);
            }

            rect.sizeDelta = sizeDelta;
            rect.anchoredPosition = anchoredPosition;
        }

        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos)
        {
            if (rect != null)
            {
                SetChildAlongAxis(rect, axis, pos, axis == 0 ? rect.sizeDelta.x : rect.sizeDelta.y);
            }
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }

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

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    [RequireComponent(typeof(RectTransform))]
    public class AspectRatioFitter : UIBehaviour
    {
        public float aspectRatio { get; set; } = 1f;
    }

    /// <summary>Finds the graphics under a pointer on its canvas; the stand-in renders nothing, so it is identified by type and camera only.</summary>
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        public override Camera eventCamera
        {
            get
            {
                Canvas canvas = GetComponent<Canvas>();
                if (canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay)
                {
                    return null;
                }

                return canvas.worldCamera != null ? canvas.worldCamera : Camera.main;
            }
        }
    }

    /// <summary>
    /// A scroll view: the normalized position is computed from where the content rect lies in the viewport rect, and setting it moves
    /// the content, as Unity does (nothing scrolls by itself).
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        private RectTransform _content;
        private RectTransform _viewport;

        public RectTransform content
        {
            get => _content;
            set => _content = value;
        }

        public RectTransform viewport
        {
            get => _viewport;
            set => _viewport = value;
        }

        protected RectTransform viewRect => _viewport != null ? _viewport : transform as RectTransform;

        public Vector2 normalizedPosition
        {
            get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);
            set
            {
                SetNormalizedPosition(value.x, 0);
                SetNormalizedPosition(value.y, 1);
            }
        }

        public float horizontalNormalizedPosition
        {
            get => GetNormalizedPosition(0);
            set => SetNormalizedPosition(value, 0);
        }

        public float verticalNormalizedPosition
        {
            get => GetNormalizedPosition(1);
            set => SetNormalizedPosition(value, 1);
        }

        private float GetNormalizedPosition(int axis)
        {
            if (!TryGetBounds(out Vector2 contentMin, out Vector2 contentSize, out Vector2 viewMin, out Vector2 viewSize))
            {
                return 0f;
            }

            if (contentSize[axis] <= viewSize[axis] || Mathf.Approximately(contentSize[axis], viewSize[axis]))
            {
                return viewMin[axis] > contentMin[axis] ? 1f : 0f;
            }

            return (viewMin[axis] - contentMin[axis]) / (contentSize[axis] - viewSize[axis]);
        }

        private void SetNormalizedPosition(float value, int axis)
        {
            if (!TryGetBounds(out Vector2 contentMin, out Vector2 contentSize, out Vector2 viewMin, out Vector2 viewSize))
            {
                return;
            }

            float hiddenLength = contentSize[axis] - viewSize[axis];
            float contentBoundsMinPosition = viewMin[axis] - value * hiddenLength;
            Vector2 anchoredPosition = _content.anchoredPosition;
            float newPosition = anchoredPosition[axis] + contentBoundsMinPosition - contentMin[axis];
            if (Mathf.Abs(anchoredPosition[axis] - newPosition) > 0.01f)
            {
                anchoredPosition[axis] = newPosition;
                _content.anchoredPosition = anchoredPosition;
            }
        }

        /// <summary>The content's bounds in the view's space and the view's own rect.</summary>
        private bool TryGetBounds(out Vector2 contentMin, out Vector2 contentSize, out Vector2 viewMin, out Vector2 viewSize)
        {
            contentMin = contentSize = viewMin = viewSize = Vector2.zero;
            RectTransform view = viewRect;
            if (_content == null || view == null)
            {
                return false;
            }

            Rect viewBounds = view.rect;
            viewMin = viewBounds.min;
            viewSize = viewBounds.size;

            var corners = new Vector3[4];
            _content.GetWorldCorners(corners);
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 max = new Vector2(float.MinValue, float.MinValue);
            foreach (Vector3 corner in corners)
            {
                Vector3 local = view.InverseTransformPoint(corner);
                min = Vector2.Min(min, local);
                max = Vector2.Max(max, local);
            }

            contentMin = min;
            contentSize = max - min;
            return true;
        }
    }
}
