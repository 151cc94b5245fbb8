/*
 * Shared UI colors and a test of whether a sphere collider touches a button's world-space
 * rectangle. The test projects the sphere center onto the button plane. If the projection falls
 * inside the quad, the distance to the plane decides; otherwise the nearest point on the four
 * edges decides. PointInQuad splits the quad into two triangles and tests each with barycentric
 * coordinates.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Echo
{
    public static class UIUtility
    {
        public static readonly Color enterColor = new (0.7176471f, 0.7176471f, 0.7176471f, 0.5019608f);
        public static readonly Color acceptedColor = new(0f / 255, 195f / 255, 40f / 255);
        public static readonly Color declinedColor = new(226f / 255, 22f / 255, 22f / 255);
        
        public static bool IsButtonOverlappingCollider(Button button, SphereCollider sphere)
        {
            // The cast throws if the button's transform is not a RectTransform.
            var buttonRect = (RectTransform)button.transform;
            var corners = new Vector3[4];
            // Only the cyclic order of the corners matters below, since the edges and the triangle
            // split join consecutive corners.
            buttonRect.GetWorldCorners(corners);
            
            var sphereCenter = sphere.transform.TransformPoint(sphere.center);
            // The radius is scaled by the x component of the lossy scale alone.
            var sphereRadius = sphere.radius * sphere.transform.lossyScale.x;
            
            var topLeft = corners[0];
            var topRight = corners[1];
            var bottomRight = corners[2];
            var bottomLeft = corners[3];
            
            var buttonNormal = Vector3.Cross(topRight - topLeft, bottomLeft - topLeft).normalized;
            
            // Signed distance of the center from the plane; its magnitude is compared with the
            // radius.
            var distanceToPlane = Vector3.Dot(buttonNormal, sphereCenter - topLeft);
            var closestPointOnPlane = sphereCenter - buttonNormal * distanceToPlane;
            
            var isInsidePlaneProjection = PointInQuad(closestPointOnPlane, topLeft, topRight, bottomRight, bottomLeft);
            
            if (isInsidePlaneProjection) return Mathf.Abs(distanceToPlane) <= sphereRadius;
            
            // Squared distances are compared against the squared radius, so no square roots are
            // needed.
            var minDistance = Mathf.Min(
                Mathf.Min(
                    Mathf.Min(
                        Mathf.Min(
                            float.MaxValue, 
                            SqrDistancePointToSegment(sphereCenter, topLeft, topRight)), 
                            SqrDistancePointToSegment(sphereCenter, topRight, bottomRight)), 
                            SqrDistancePointToSegment(sphereCenter, bottomRight, bottomLeft)), 
                            SqrDistancePointToSegment(sphereCenter, bottomLeft, topLeft)
            );
            
            return minDistance <= sphereRadius * sphereRadius;
        }
        
        private static bool PointInQuad(Vector3 point, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            return PointInTriangle(point, a, b, c) || PointInTriangle(point, a, c, d);
        }
        
        private static float SqrDistancePointToSegment(Vector3 point, Vector3 a, Vector3 b)
        {
            var segment = b - a;
            // t is the projection parameter clamped to 0..1, so a point beyond either end is
            // measured to that end corner.
            var t = Mathf.Clamp01(Vector3.Dot(point - a, segment) / Vector3.Dot(segment, segment));
            var projection = a + t * segment;
            return (point - projection).sqrMagnitude;
        }
        
        private static bool PointInTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            var v0 = c - a;
            var v1 = b - a;
            var v2 = p - a;

            var dot00 = Vector3.Dot(v0, v0);
            var dot01 = Vector3.Dot(v0, v1);
            var dot02 = Vector3.Dot(v0, v2);
            var dot11 = Vector3.Dot(v1, v1);
            var dot12 = Vector3.Dot(v1, v2);

            var invDenom = dot00 * dot11 - dot01 * dot01;

            // A degenerate triangle, with collinear corners, counts as not containing the point.
            if (Mathf.Approximately(invDenom, 0)) return false;

            var u = (dot11 * dot02 - dot01 * dot12) / invDenom;
            var v = (dot00 * dot12 - dot01 * dot02) / invDenom;

            // u and v weight the edges a→c and a→b; for example, p equal to a gives u = v = 0 and
            // counts as inside.
            return u >= 0 && v >= 0 && u + v <= 1;
        }
    }
}
