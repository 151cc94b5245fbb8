// Stand-in for UnityEngine.Camera and Ray: a camera holds its settings and turns screen and viewport points into rays (nothing is rendered).
using System;
using System.Linq;

namespace UnityEngine
{
    public struct Ray
    {
        private Vector3 _direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            _direction = direction.normalized;
        }

        public Vector3 origin { get; set; }

        public Vector3 direction
        {
            get => _direction;
            set => _direction = value.normalized;
        }

        public Vector3 GetPoint(float distance) => origin + _direction * distance;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        public RenderTexture targetTexture { get; set; }

        public float aspect => (float)Screen.width / Screen.height;

        /// <summary>The first enabled camera tagged "MainCamera" in an active object, as Unity finds it.</summary>
        public static Camera main => GameObject.AllGameObjects()
            .Where(go => go.activeInHierarchy && go.CompareTag("MainCamera"))
            .Select(go => go.GetComponent<Camera>())
            .FirstOrDefault(camera => camera != null && camera.enabled);

        public Ray ViewportPointToRay(Vector3 position)
        {
            float tanHalf = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var local = new Vector3((position.x * 2f - 1f) * tanHalf * aspect, (position.y * 2f - 1f) * tanHalf, 1f);
            return new Ray(transform.position, transform.TransformDirection(local));
        }

        public Ray ScreenPointToRay(Vector3 position)
            => ViewportPointToRay(new Vector3(position.x / Screen.width, position.y / Screen.height, position.z));
    }
}
