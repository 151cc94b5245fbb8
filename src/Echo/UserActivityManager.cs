using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Echo
{
	/// <summary>
	/// Raises <see cref="InactivityDetected"/> once when the user has given no keyboard, joystick or mouse input
	/// for the inactive time threshold. The next input starts the count again.
	/// </summary>
	public class UserActivityManager : MonoBehaviour
	{
		[Header("Settings")]
		[SerializeField, InspectorName("Inactive Time Threshold (S)")]
		private float _inactiveTimeThreshold = 300;

		private float _timeInactive;
		private bool _isInactive;

		public event Action InactivityDetected;

		private void Update()
		{
			if (GetUserInput())
			{
				_timeInactive = 0;
				_isInactive = false;
				return;
			}

			_timeInactive += Time.deltaTime;
			if (!_isInactive && _timeInactive > _inactiveTimeThreshold)
			{
				_isInactive = true;
				InactivityDetected?.Invoke();
			}
		}

		private static bool GetUserInput()
		{
			if (Keyboard.current != null)
			{
				foreach (var key in Keyboard.current.allKeys)
				{
					if (key.isPressed) return true;
				}
			}
			if (Joystick.current != null)
			{
				foreach (var control in Joystick.current.allControls)
				{
					if (control.magnitude > 0) return true;
				}
			}
			if (Mouse.current != null &&
			    (Mouse.current.rightButton.wasPressedThisFrame ||
			     Mouse.current.leftButton.wasPressedThisFrame ||
			     Mouse.current.middleButton.wasPressedThisFrame))
			{
				return true;
			}
			return false;
		}
	}
}
