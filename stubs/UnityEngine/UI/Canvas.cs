// Stand-in for UnityEngine.Canvas, CanvasGroup, RenderMode and RectTransformUtility: settings held in memory, screen/rect conversions computed (nothing is drawn).
using System;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    /// <summary>A canvas holds its render settings. Setting a screen-space mode (or the scale factor) on a root canvas sizes its RectTransform to the screen, as Unity drives it.</summary>
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        private RenderMode _renderMode = RenderMode.ScreenSpaceOverlay;
        private float _scaleFactor = 1f;

        public RenderMode renderMode
        {
            get => _renderMode;
            set
            {
                _renderMode = value;
                DriveScreenSpaceTransform();
            }
        }

        public Camera worldCamera { get; set; }

        public float scaleFactor
        {
            get => _scaleFactor;
            set
            {
                _scaleFactor = value;
                DriveScreenSpaceTransform();
            }
        }

        /// <summary>Brings the layout of every canvas up to date; the stand-in's layout is always current, so there is nothing to do.</summary>
        public static void ForceUpdateCanvases()
        {
        }

        private void DriveScreenSpaceTransform()
        {
            if (_renderMode == RenderMode.WorldSpace || !(transform is RectTransform rectTransform)
                || transform.parent != null && transform.parent.GetComponentInParent<Canvas>() != null)
            {
                return;
            }

            float scale = _scaleFactor <= 0f ? 1f : _scaleFactor;
            rectTransform.pivot = new Vector2(0.5f, 0.5f);
            rectTransform.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
            rectTransform.rotation = Quaternion.identity;
            rectTransform.localScale = new Vector3(scale, scale, scale);
            rectTransform.sizeDelta = new Vector2(Screen.width / scale, Screen.height / scale);
        }
    }

    /// <summary>Alpha and interaction settings for a UI subtree; Selectables below a group that is not interactable are not interactable.</summary>
    public sealed class CanvasGroup : Behaviour
    {
        private float _alpha = 1f;

        public float alpha
        {
            get => _alpha;
            set => _alpha = Mathf.Clamp01(value);
        }

        public bool interactable { get; set; } = true;

        /// <summary>Whether the groups on and above the transform allow interaction, as Unity evaluates it for a Selectable.</summary>
        internal static bool GroupsAllowInteraction(Transform start)
        {
            for (Transform t = start; t != null; t = t.parent)
            {
                foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
                {
                    if (group.enabled && !group.interactable)
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }

    /// <summary>Conversions between screen points and rectangles. A null camera means a screen-space overlay canvas, where screen and world coincide.</summary>
    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
            => RectangleContainsScreenPoint(rect, screenPoint, null);

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 localPoint) && rect.rect.Contains(localPoint);
        }

        private static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            Ray ray = ScreenPointToRay(cam, screenPoint);
            Vector3 normal = rect.rotation * Vector3.back;
            float denominator = Vector3.Dot(ray.direction, normal);
            if (Math.Abs(denominator) < 1e-6f)
            {
                return false;
            }

            float distance = Vector3.Dot(rect.position - ray.origin, normal) / denominator;
            if (distance < 0f)
            {
                return false;
            }

            worldPoint = ray.GetPoint(distance);
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 worldPoint))
            {
                return false;
            }

            localPoint = rect.InverseTransformPoint(worldPoint);
            return true;
        }

        private static Ray ScreenPointToRay(Camera cam, Vector2 screenPos)
        {
            if (cam != null)
            {
                return cam.ScreenPointToRay(screenPos);
            }

            return new Ray(new Vector3(screenPos.x, screenPos.y, -100f), Vector3.forward);
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null)
            {
                return new Vector2(worldPoint.x, worldPoint.y);
            }

            // The inverse of Camera.ViewportPointToRay: a perspective projection with the camera's field of view and the screen's aspect.
            Vector3 local = cam.transform.InverseTransformDirection(worldPoint - cam.transform.position);
            if (Math.Abs(local.z) < 1e-6f)
            {
                return Vector2.zero;
            }

            float tanHalf = (float)Math.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float viewportX = (local.x / local.z / (tanHalf * cam.aspect) + 1f) * 0.5f;
            float viewportY = (local.y / local.z / tanHalf + 1f) * 0.5f;
            return new Vector2(viewportX * Screen.width, viewportY * Screen.height);
        }
    }
}
