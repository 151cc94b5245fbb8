/*
 * Opens the chat viewer for the configured user once the StandaloneAIDataProvider on the same
 * GameObject reports that it is initialized.
 */
using System.Collections;
using Echo.AI;
using UnityEngine;

namespace Echo.Shared
{
	public class StandaloneAIChatProvider : MonoBehaviour, IAIChatProvider
	{
		[Header("Settings")]
		[SerializeField] private ChatUser _user;
		[SerializeField] private AIChatMessageBoard _messageBoard;
		[SerializeField] private AIChatViewer _chatViewer;
		
		public IAIChatMessageBoard MessageBoard => _messageBoard;

		private IEnumerator Start()
		{
			yield return null; // Give dataprovider some time so it can create the base assistant
			
			var dataProvider = GetComponent<StandaloneAIDataProvider>();
			// Checked once per frame; if initialization never completes, for example without a
			// login, the viewer never opens.
			while (!dataProvider.Initialized)
			{
				yield return null;
			}
			
			Debug.Log("Opening AI Chat Viewer");
			_chatViewer.SetInputUser(_user);
			_chatViewer.Open();
		}
	}
}
