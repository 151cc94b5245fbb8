/*
 * Exposes a presentation viewer assigned in the Inspector through the IAIPresentationViewer
 * interface.
 */
using Echo.Scenario;
using Echo.UI;
using UnityEngine;

namespace Echo.Shared.AI
{
	public class StandaloneAIPresentationProvider : MonoBehaviour, IAIPresentationProvider
	{
		[SerializeField] private AIPresentationViewer _presentationViewer;

		public IAIPresentationViewer PresentationViewer => _presentationViewer;
	}
}
