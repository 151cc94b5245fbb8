/*
 * At Start, assigns the serialized InputActionAsset to the InputSystemUIInputModule on the current
 * EventSystem, so UI input reads these actions; a missing event system or module only logs a
 * warning, and a null asset leaves everything as it was.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
namespace Echo.Shared.Player
{
	public class InputActionsAssetOverride : MonoBehaviour
	{
		[SerializeField]
		private InputActionAsset _actionsAsset;

		private void Start()
		{
			SetInputActionAsset();
		}

		private void SetInputActionAsset()
		{
			if (!(_actionsAsset == null))
			{
				EventSystem current = EventSystem.current;
				if (current == null)
				{
					Debug.LogWarning("No event system found in scene. Make sure to add an event system to the scene.");
				}
				else if (!current.TryGetComponent<InputSystemUIInputModule>(out var component))
				{
					Debug.LogWarning("Could not find input system ui input module on " + current.name);
				}
				else
				{
					component.actionsAsset = _actionsAsset;
				}
			}
		}
	}
}
