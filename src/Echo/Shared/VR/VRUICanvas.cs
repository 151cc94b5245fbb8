using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Echo.Shared.VR
{
    /// <summary>
    /// Marks a canvas that VR hands can touch and point at. Optionally, it gives the pointers a cursor of its own.
    /// </summary>
    public class VRUICanvas : MonoBehaviour
    {
        /// <summary>
        /// Every VR canvas in the loaded scenes, active or not.
        /// </summary>
        public static readonly List<VRUICanvas> instances = new List<VRUICanvas>();

        [SerializeField, Tooltip("Cursor used by pointers on this canvas. If not set, the pointer's own cursor is used.")]
        private Optional<GameObject> _cursorPrefab;

        public Optional<GameObject> CursorPrefab => _cursorPrefab;

        private void Awake()
        {
            instances.Add(this);
        }

        private void OnDestroy()
        {
            instances.Remove(this);
        }

        /// <summary>
        /// The buttons on this canvas, active or not.
        /// </summary>
        public IEnumerable<Button> GetButtons()
        {
            return GetComponentsInChildren<Button>(true);
        }
    }
}
