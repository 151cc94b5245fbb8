using UnityEngine.InputSystem;
namespace Echo.Shared.Player
{
	/// <summary>
	/// The desktop player, whose controls, menu action and input options a scenario can override.
	/// </summary>
	public interface IDesktopPlayerController : IPlayerController
	{
		DesktopPlayerControls Controls { get; }

		void OverrideDesktopControls(DesktopPlayerControls controls);

		void ResetDesktopControls();

		void OverrideMenuAction(InputAction action);

		void ResetMenuAction();

		void OverrideInputControlOptions(PlayerInputControlOptions options);

		void ResetInputControlOptions();
	}
}
