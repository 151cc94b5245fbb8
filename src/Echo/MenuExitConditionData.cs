using UnityEngine.Localization;

namespace Echo
{
	/// <summary>
	/// Describes whether a menu may be left and which popup to show when it may not.
	/// </summary>
	public struct MenuExitConditionData
	{
		public bool canExit;
		public LocalizedString popupTitle;
		public LocalizedString popupText;

		/// <summary>
		/// Popup texts are null here, so read them only when canExit is false.
		/// </summary>
		public static MenuExitConditionData CreateExitOk()
		{
			return new MenuExitConditionData
			{
				canExit = true,
				popupTitle = null,
				popupText = null
			};
		}

		public static MenuExitConditionData CreateExitNotOk(LocalizedString popupTitle, LocalizedString popupText)
		{
			return new MenuExitConditionData
			{
				canExit = false,
				popupTitle = popupTitle,
				popupText = popupText
			};
		}
	}
}
