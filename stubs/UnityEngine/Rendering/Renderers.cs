// Stand-in for UnityEngine's renderers (Renderer, SpriteRenderer, LineRenderer): they hold what they would draw; nothing is drawn.
using System;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material _material;
        private bool _instanced;

        public bool enabled { get; set; } = true;

        /// <summary>Stand-in only (not read by the project): the material asset the renderer uses, as its scene assigns it.</summary>
        public Material sharedMaterial
        {
            get => _material;
            set
            {
                _material = value;
                _instanced = false;
            }
        }

        /// <summary>The renderer's own material: the first read copies the shared material into an instance, as Unity does.</summary>
        public Material material
        {
            get
            {
                if (!_instanced && _material != null)
                {
                    _material = new Material(_material) { name = _material.name + " (Instance)" };
                    _instanced = true;
                }

                return _material;
            }
            set
            {
                _material = value;
                _instanced = true;
            }
        }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }

        public Color color { get; set; } = Color.white;
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };

        public bool useWorldSpace { get; set; } = true;

        /// <summary>The number of positions (a new line renderer has two); growing it adds positions at the origin.</summary>
        public int positionCount
        {
            get => _positions.Length;
            set
            {
                Vector3[] positions = _positions;
                Array.Resize(ref positions, Math.Max(0, value));
                _positions = positions;
            }
        }

        /// <summary>Sets the position; an index out of range is logged and ignored, as Unity does.</summary>
        public void SetPosition(int index, Vector3 position)
        {
            if (InRange(index))
            {
                _positions[index] = position;
            }
        }

        /// <summary>The position; an index out of range is logged and reads as the origin.</summary>
        public Vector3 GetPosition(int index) => InRange(index) ? _positions[index] : Vector3.zero;

        /// <summary>Sets the first positions from the array (up to positionCount), as Unity does.</summary>
        public void SetPositions(Vector3[] positions)
        {
            Array.Copy(positions, _positions, Math.Min(positions.Length, _positions.Length));
        }

        private bool InRange(int index)
        {
            if (index >= 0 && index < _positions.Length)
            {
                return true;
            }

            Debug.LogError($"LineRenderer index {index} out of bounds (positionCount is {_positions.Length})");
            return false;
        }
    }
}
