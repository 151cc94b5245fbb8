/*
 * Lets a desktop user turn a physical rotary knob through a world-space UI slider. Activating
 * shows the slider canvas, syncs the slider to the knob's current angle and warps the mouse onto
 * its handle, and deactivating hides it again. Slider changes flow back to the knob's HingeHelper,
 * either as a free angle for smooth knobs or as an index into the knob's snap angles for stepped
 * ones. The knob's local Y rotation captured in Awake is the zero point for both directions of the
 * mapping.
 */
using Echo.Scenario;
using Echo.Scenario.InputProviders;
using UnityEngine;
namespace Echo.Shared.Player
{
	public class DesktopRotaryKnobInteractionProvider : DesktopInteractionProvider
	{
		[Header("Handle Settings")]
		[SerializeField]
		private GameObject _interactionSliderObject;

		[SerializeField]
		private RotaryKnobInputProvider _knobInput;

		private SliderInputProvider _slider;

		private Canvas _canvas;

		private HingeJoint _joint;

		private BNG.HingeHelper _hinge;

		private AngleSnapValue[] _angleSnapValues;

		/// <summary>
		/// Local Y euler angle of SnapGraphics at Awake, in the 0..360 range that localEulerAngles
		/// returns; slider angles are offset by it.
		/// </summary>
		private float _initialKnobAngle;

		public override bool IsBeingInteractedWith => _slider.IsBeingInteractedWith;

		protected override void Awake()
		{
			base.Awake();
			_joint = _knobInput.GetComponent<HingeJoint>();
			_hinge = _knobInput.GetComponent<BNG.HingeHelper>();
			_initialKnobAngle = _hinge.SnapGraphics.localEulerAngles.y;
			_slider = _interactionSliderObject.GetComponentInChildren<SliderInputProvider>();
			_canvas = _interactionSliderObject.GetComponent<Canvas>();
		}

		private void Start()
		{
			// Snap values are fetched only for stepped knobs whose slider uses whole numbers; in
			// every other case _angleSnapValues stays null and both mappings use the continuous
			// angle path.
			if (_knobInput.IsSmooth)
			{
				return;
			}
			if (!_slider.WholeNumbers)
			{
				Debug.LogWarning($"{_knobInput.name} is not smooth, the slider should be set to whole numbers. Unexpected behaviour is expected.", this);
			}
			else
			{
				_angleSnapValues = _knobInput.GetAngleSnapValues();
			}
		}

		private void OnEnable()
		{
			_slider.ValueChanged += OnSliderValueChanged;
		}

		private void OnDisable()
		{
			_slider.ValueChanged -= OnSliderValueChanged;
		}

		private void OnSliderValueChanged(float value)
		{
			// Continuous path: the slider value is treated as degrees from the starting angle,
			// written straight onto the graphics and then reported to the hinge.
			if (_knobInput.IsSmooth || _angleSnapValues == null)
			{
				float hingeAngle = ConvertSliderValueToHingeAngle(value);
				Vector3 localEulerAngles = _hinge.SnapGraphics.localEulerAngles;
				localEulerAngles.y = hingeAngle;
				_hinge.SnapGraphics.localEulerAngles = localEulerAngles;
				_hinge.OnHingeChange(hingeAngle);
				return;
			}
			// Stepped path: the value is an index into the snap table, e.g. 2 selects the third
			// snap angle; an index outside the table is logged and ignored.
			int snapIndex = (int)value;
			if (snapIndex < 0 || snapIndex >= _angleSnapValues.Length)
			{
				Debug.LogWarning($"Invalid angle snap value index: {snapIndex}. Expected between 0 and {_angleSnapValues.Length - 1}.", this);
				return;
			}
			AngleSnapValue angleSnapValue = _angleSnapValues[snapIndex];
			_hinge.OnSnapChange(angleSnapValue.angle);
		}

		private void SetSliderFromHinge()
		{
			float angleFromHinge = GetAngleFromHinge();
			if (_knobInput.IsSmooth || _angleSnapValues == null)
			{
				// Maps the angle relative to the start onto 0..1 with +180 degrees at 0 and -180
				// at 1, e.g. 90 degrees past the start gives (90 - 180) / -360 = 0.25.
				float value = Mathf.InverseLerp(180f, -180f, Mathf.DeltaAngle(_initialKnobAngle, angleFromHinge));
				_slider.SetValueWithoutNotify(value);
				return;
			}
			// Finds the snap angle nearest the hinge angle by plain absolute difference, without
			// wrapping at ±180; on a tie the lower index wins.
			int closestSnapIndex = 0;
			float closestDistance = Mathf.Abs(_angleSnapValues[0].angle - angleFromHinge);
			for (int i = 1; i < _angleSnapValues.Length; i++)
			{
				float distance = Mathf.Abs(_angleSnapValues[i].angle - angleFromHinge);
				if (distance < closestDistance)
				{
					closestDistance = distance;
					closestSnapIndex = i;
				}
			}
			_slider.SetValueWithoutNotify(closestSnapIndex);
		}

		protected override void OnSelect()
		{
		}

		protected override void OnDeselect()
		{
		}

		protected override void OnActivate(Camera eventCamera)
		{
			// The canvas has to be active and given the event camera before SelectWithMouse
			// projects the handle position through that camera.
			_interactionSliderObject.SetActive(value: true);
			_canvas.worldCamera = eventCamera;
			SetSliderFromHinge();
			_slider.SelectWithMouse(eventCamera);
		}

		protected override void OnDeactivate()
		{
			_interactionSliderObject.SetActive(value: false);
		}

		/// <summary>
		/// Clamps the value to the joint limits, or to ±180 when limits are off, then adds the
		/// starting angle and wraps once into -180..180, e.g. a value of 100 with a start of 120
		/// gives 220, which becomes -140.
		/// </summary>
		private float ConvertSliderValueToHingeAngle(float sliderValue)
		{
			float minAngle = (_joint.useLimits ? _joint.limits.min : (-180f));
			float maxAngle = (_joint.useLimits ? _joint.limits.max : 180f);
			float hingeAngle = Mathf.Clamp(sliderValue, minAngle, maxAngle);
			hingeAngle += _initialKnobAngle;
			if (hingeAngle < -180f)
			{
				hingeAngle += 360f;
			}
			else if (hingeAngle > 180f)
			{
				hingeAngle -= 360f;
			}
			return hingeAngle;
		}

		private float GetAngleFromHinge()
		{
			// Moves the 0..360 euler value into -180..180, e.g. 270 becomes -90, so it can be
			// compared with snap angles and DeltaAngle results.
			float angle = _hinge.SnapGraphics.transform.localEulerAngles.y;
			if (angle > 180f)
			{
				angle -= 360f;
			}
			else if (angle < -180f)
			{
				angle += 360f;
			}
			return angle;
		}
	}
}
