using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace Echo.Shared
{
    /// <summary>
    /// Scrolls scroll views smoothly to a position or to one of their elements.
    /// </summary>
    public static class ScrollViewUtility
    {
        /// <summary>
        /// Scrolls until the target is centred in the view (as far as the content allows), at the given speed in
        /// normalized scroll positions per second.
        /// </summary>
        public static IEnumerator ScrollTowardsTransformRoutine(ScrollRect scrollRect, RectTransform target, float speed, EasingFunction easing = null)
        {
            Vector2 targetPosition = CalculateFocusedScrollPosition(scrollRect, target);
            float duration = speed > 0f ? Vector2.Distance(scrollRect.normalizedPosition, targetPosition) / speed : 0f;

            yield return LerpToScrollPositionCoroutine(scrollRect, targetPosition, duration, easing);
        }

        /// <summary>
        /// The normalized scroll position at which the target is centred in the view, clamped to the content.
        /// </summary>
        public static Vector2 CalculateFocusedScrollPosition(ScrollRect scrollRect, RectTransform target)
        {
            RectTransform content = scrollRect.content;
            RectTransform view = scrollRect.viewport != null ? scrollRect.viewport : (RectTransform)scrollRect.transform;

            Vector2 targetCenter = content.InverseTransformPoint(target.TransformPoint(target.rect.center));
            Rect contentRect = content.rect;
            Rect viewRect = view.rect;
            Vector2 current = scrollRect.normalizedPosition;

            float hiddenWidth = contentRect.width - viewRect.width;
            float hiddenHeight = contentRect.height - viewRect.height;

            float x = hiddenWidth > 0f
                ? Mathf.Clamp01((targetCenter.x - contentRect.xMin - viewRect.width / 2f) / hiddenWidth)
                : current.x;
            float y = hiddenHeight > 0f
                ? Mathf.Clamp01((targetCenter.y - contentRect.yMin - viewRect.height / 2f) / hiddenHeight)
                : current.y;

            return new Vector2(x, y);
        }

        /// <summary>
        /// Moves the scroll position to the target over the duration, along the easing curve (linear without one).
        /// </summary>
        public static IEnumerator LerpToScrollPositionCoroutine(ScrollRect scrollRect, Vector2 targetPosition, float duration, EasingFunction easing)
        {
            Vector2 startPosition = scrollRect.normalizedPosition;
            float time = 0f;

            while (time < duration)
            {
                time += Time.deltaTime;
                float percentage = Mathf.Clamp01(time / duration);
                float factor = easing != null ? easing(percentage) : percentage;

                scrollRect.normalizedPosition = Vector2.Lerp(startPosition, targetPosition, factor);
                yield return null;
            }

            scrollRect.normalizedPosition = targetPosition;
        }
    }
}
