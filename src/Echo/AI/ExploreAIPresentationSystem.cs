/*
 * Connects the chat system's viewer to the presentation interface, and clears the presentation
 * view whenever the Explore scenario starts unloading.
 */
using Echo.Shared;
using Echo.Shared.AI;
using UnityEngine;

namespace Echo.AI
{
    public class ExploreAIPresentationSystem : MonoBehaviour, IAIPresentationProvider
    {
        [SerializeField]
        private AIChatSystem _chatSystem;

        public IAIPresentationViewer PresentationViewer
        {
            get
            {
                AIChatViewer chatViewer = _chatSystem.ChatViewer;
                // Null when the chat system has no viewer, as in the base chat system, or when the
                // viewer's GameObject has no presentation component.
                return chatViewer == null ? null : chatViewer.GetComponent<IAIPresentationViewer>();
            }
        }

        private void OnEnable()
        {
            EchoExplore.ExploreStateChanged += OnExploreStateChanged;
        }

        private void OnDisable()
        {
            EchoExplore.ExploreStateChanged -= OnExploreStateChanged;
        }

        private void OnExploreStateChanged(ExploreState newState)
        {
            if (newState == ExploreState.UNLOADING_SCENARIO)
            {
                PresentationViewer?.ClearView();
            }
        }
    }
}
