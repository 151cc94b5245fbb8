/*
 * Non-generic base exposing the shared popup and callbacks to pages.
 */
using System;
using UnityEngine;

namespace Echo
{
	public class MenuManagerBase : MonoBehaviour
	{
		[Header("Modal Windows")]
		public Popup defaultPopup;

		public Action onReturnHome;
		public Action onPageBack;
	}
}
