/*
 * Scene component holding a character's display name and voice identifier, which the standalone
 * data provider reads; initialization passes the inherited skin to each inherited processing
 * behaviour, then logs.
 */
using UnityEngine;

namespace Echo.AI.Standalone
{
	public class StandaloneCharacterComponent : AILocalCharacterComponent
	{
		[Header("Settings")]
		[SerializeField] 
		private string _displayName;
		
		[SerializeField] private string _voiceIdentifier;

		public string DisplayName => _displayName;

		public string VoiceIdentifier => _voiceIdentifier;
		
		protected override void Initialize()
		{
			foreach (var processingBehaviour in _behaviours)
			{
				processingBehaviour.OnInitialize(_skin);
			}
			
			Debug.Log("[StandaloneCharacterComponent] Initialized standalone character component.");
		}
	}
}
