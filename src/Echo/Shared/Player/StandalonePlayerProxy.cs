/*
 * Serializable proxy that exposes inspector-assigned head, hand and body transforms, always
 * reports actor number 1 and ignores visibility overrides.
 */
using System;
using UnityEngine;
namespace Echo.Shared.Player
{
	[Serializable]
	public class StandalonePlayerProxy : IPlayerProxy
	{
		[SerializeField]
		private Transform _head;

		[SerializeField]
		private Transform _leftHand;

		[SerializeField]
		private Transform _rightHand;

		[SerializeField]
		private Transform _body;

		public Transform Head => _head;

		public Transform LeftHand => _leftHand;

		public Transform RightHand => _rightHand;

		public Transform Body => _body;

		/// <summary>
		/// Because of this value, PlayerProxyRegistry.Find(1) matches a registered standalone
		/// proxy.
		/// </summary>
		public int ControllerActorNumber => 1;

		public void OverrideVisibility(PlayerVisibility visibility)
		{
		}

		public void ResetVisibility()
		{
		}
	}
}
