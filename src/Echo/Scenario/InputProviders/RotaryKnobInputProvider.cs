/*
 * Base for knobs that report a float value through onUpdate; subclasses supply whether they turn
 * smoothly and their snap angles. Snap positions can carry optional ids by index, and
 * AngleSnapValue falls back to its angle when no id is set.
 */
using System.Globalization;
using UnityEngine;

namespace Echo.Scenario.InputProviders
{
    public abstract class RotaryKnobInputProvider : OverridableInputProvider<float>
    {
        [System.Serializable]
        public class RotaryKnobEvent : UnityEngine.Events.UnityEvent<float> { }

        [Header("Events")]
        public RotaryKnobEvent onUpdate;

        [Header("Settings")]
        [SerializeField] private bool _useSnapValueIds = false;
        [SerializeField] private string[] _snapValueIds = null;

        public abstract bool IsSmooth { get; }
        public abstract AngleSnapValue[] GetAngleSnapValues();

        /// <summary>
        /// Returns null when ids are switched off, when the array is null, or when the index is
        /// outside the array, for example index 3 with two ids.
        /// </summary>
        protected string GetSnapValueId(int index)
            => _useSnapValueIds && _snapValueIds != null
          && index >= 0 && index < _snapValueIds.Length ? _snapValueIds[index] : null;

        public void InvokeOnUpdate(float value, ParameterInputSource inputSource = ParameterInputSource.PHYSICAL)
        {
            // Set before invoking, so listeners can see where this value came from.
            IsDrivenByPhysicalInteraction = inputSource == ParameterInputSource.PHYSICAL;
            onUpdate?.Invoke(value);
        }
    }

    public struct AngleSnapValue
    {
        public string id;
        public float angle;

        public AngleSnapValue(string id, float angle)
        {
            this.id = id;
            this.angle = angle;
        }

        public string GetIdentifier()
            => string.IsNullOrEmpty(id) == false
            ? id
            : angle.ToString(CultureInfo.InvariantCulture);
    }
}
