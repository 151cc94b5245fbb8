using UnityEngine;
using UnityEngine.InputSystem;
namespace Echo.Shared.Player
{
	/// <summary>
	/// Locks and unlocks the mouse cursor of the desktop player.
	/// </summary>
	public static class CursorUtility
	{
		/// <summary>
		/// Locks the cursor to the center of the screen and hides it.
		/// </summary>
		public static void LockCursor()
		{
			Cursor.lockState = CursorLockMode.Locked;
			Cursor.visible = false;
		}

		/// <summary>
		/// Frees and shows the cursor, placed at the center of the screen where the locked cursor was.
		/// </summary>
		public static void UnlockCursor()
		{
			Cursor.lockState = CursorLockMode.None;
			Cursor.visible = true;
			Mouse.current?.WarpCursorPosition(new Vector2(Screen.width * 0.5f, Screen.height * 0.5f));
		}
	}
}
