/*
 * Desktop interaction that drives a PhysicsToggleButtons to a fixed on or off state on activation;
 * it never reports being interacted with and asks for automatic deactivation, so a click acts as a
 * single action.
 */
using Echo.Scenario.InputProviders;
using UnityEngine;
namespace Echo.Shared.Player
{
	public class DesktopToggleButtonInteractionProvider : DesktopInteractionProvider
	{
		[Header("Toggle Button Settings")]
		[SerializeField]
		private PhysicsToggleButtons _toggleButtons;

		[SerializeField]
		private ToggleState _stateToToggleTo;

		public override bool RequiresAutomaticDeactivation => true;

		public override bool IsBeingInteractedWith => false;

		protected override void OnSelect()
		{
		}

		protected override void OnDeselect()
		{
		}

		protected override void OnActivate(Camera eventCamera)
		{
			// Any ToggleState other than Off and On leaves the buttons unchanged.
			switch (_stateToToggleTo)
			{
			case ToggleState.Off:
				_toggleButtons.SetIsOn(value: false);
				break;
			case ToggleState.On:
				_toggleButtons.SetIsOn(value: true);
				break;
			}
		}

		protected override void OnDeactivate()
		{
		}
	}
}
