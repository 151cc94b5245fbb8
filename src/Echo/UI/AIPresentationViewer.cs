using System;
using System.Collections;
using System.Collections.Generic;
using Echo.Networking;
using Echo.Shared;
using Echo.Shared.AI;
using ExitGames.Client.Photon;
using Newtonsoft.Json;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


namespace Echo.UI
{
    public class AIPresentationViewer : MonoBehaviour, IAIPresentationViewer
    {
        [Header("Scene References")]
        [SerializeField]
        private GameObject _presentationObject;
        [SerializeField]
        private GameObject _presentationContent;
        [SerializeField]
        private GameObject _presentationLoadingIndicator;

        [Header("Presentation Prefabs")]
        [SerializeField]
        private GameObject _presentationSlidePrefab;

        [Header("Presentation Navigation")]
        [SerializeField]
        private GameObject _presentationNavigation;
        [SerializeField]
        private Button _previousSlideButton;
        [SerializeField]
        private Button _nextSlideButton;
        [SerializeField]
        private TMP_Text _slideNavigationCounter;

        private bool _isBeingDisabled;
        private bool _isEnabled;
        private bool _isPreparingPresentation;

        private bool _isMinimized = true;
        private bool _isMaximized;

        private string _presentationTopic;

        private const float MINIMIZED_HEIGHT = 48f;
        private const float EXPAND_ANIMATION_DURATION = 0.35f;

        // Read when used: the view is cleared also while its chat window was never opened (before Start).
        private LayoutElement _layoutElement => _presentationObject.GetComponent<LayoutElement>();
        private readonly List<GameObject> _presentationslides = new();
        private int _currentSlideIndex;
        private bool _isApplyingRemoteUpdate;


        private Coroutine _minimizeRoutine;
        private Coroutine _maximizeRoutine;



        private void Start()
        {
            // Add any slides that are already in the content view to 'slides'
            foreach (Transform slide in _presentationContent.transform)
            {
                _presentationslides.Add(slide.gameObject);
            }
        }


        private void OnEnable()
        {
            ListenForNetworkEvents();
        }


        private void OnDisable()
        {
            StopListeningForNetworkEvents();
        }


        /// <summary>
        /// Clears the current view of the presentation viewer.
        /// </summary>
        public void ClearView()
        {
            // Destroy old slides
            foreach (GameObject slide in _presentationslides)
            {
                UnityEngine.Object.Destroy(slide);
            }
            _presentationslides.Clear();
            _currentSlideIndex = 0;

            _presentationContent.SetActive(false);
            _presentationNavigation.SetActive(false);

            _presentationObject.SetActive(false);
            DisplayLoadingIndicator(false);
            _layoutElement.preferredHeight = MINIMIZED_HEIGHT;
            _layoutElement.flexibleHeight = 0f;

            _minimizeRoutine = null;
            _maximizeRoutine = null;
            _isBeingDisabled = false;
            _isEnabled = false;
            _isPreparingPresentation = false;
            _isMinimized = true;
            _isMaximized = false;
        }


        /// <summary>
        /// Enables the presentation viewer and maximizes it.
        /// </summary>
        public void EnablePresentation()
        {
            if (_isEnabled)
                return;

            _presentationObject.SetActive(true);
            _isEnabled = true;
            _isBeingDisabled = false;

            MaximizePresentation();
            DisplayLoadingIndicator();
        }


        /// <summary>
        /// Disables the presentation viewer and minimizes it.
        /// </summary>
        public void DisablePresentation()
        {
            if (!_isEnabled || _isBeingDisabled)
                return;

            MinimizePresentation(() =>
            {
                _presentationObject.SetActive(false);
                _isEnabled = false;
                _isBeingDisabled = false;
            });
            _isBeingDisabled = true;
        }


        /// <summary>
        /// Maximizes the presentation viewer if it is not already maximized.
        /// </summary>
        public void MaximizePresentation()
        {
            if (_isBeingDisabled)
                return;

            if (_isMaximized)
                return;

            if (_minimizeRoutine != null)
            {
                StopCoroutine(_minimizeRoutine);
            }

            _maximizeRoutine = StartCoroutine(MaximizePresentationRoutine());
        }


        /// <summary>
        /// Minimizes the presentation viewer if it is not already minimized.
        /// </summary>
        public void MinimizePresentation()
        {
            MinimizePresentation(null);
        }


        /// <summary>
        /// Minimizes the presentation viewer and invokes the callback when done.
        /// </summary>
        /// <param name="callback"></param>
        public void MinimizePresentation(Action callback)
        {
            if (_isBeingDisabled)
                return;

            if (_isMinimized)
            {
                callback?.Invoke();
                return;
            }

            if (_maximizeRoutine != null)
            {
                StopCoroutine(_maximizeRoutine);
            }

            _minimizeRoutine = StartCoroutine(MinimizePresentationRoutine(callback));
        }


        /// <summary>
        /// Displays the loading indicator while preparing the presentation.
        /// </summary>
        private void DisplayLoadingIndicator()
        {
            _presentationLoadingIndicator.SetActive(_isPreparingPresentation);
            _presentationNavigation.SetActive((_presentationslides.Count > 1) && !_isPreparingPresentation);
        }


        /// <summary>
        /// Displays or hides the loading indicator.
        /// </summary>
        /// <param name="enable"> True to display the loading indicator, false to hide it.</param>
        private void DisplayLoadingIndicator(bool enable)
        {
            _presentationLoadingIndicator.SetActive(enable);
        }


        /// <summary>
        /// Prepares the presentation for a new topic.
        /// This method is called before any code should be executed that will gather data for the presentation. (e.g. asking an AI character to prepare the presentation)
        /// </summary>
        /// <param name="format"></param>
        /// <param name="topic"></param>
        public void PreparePresentation(CharacterPresentationFormat format, string topic)
        {
            _isPreparingPresentation = true;
            _presentationTopic = topic;

            foreach (GameObject slide in _presentationslides)
            {
                slide.SetActive(false);
            }

            if (_isEnabled)
            {
                MaximizePresentation();
                DisplayLoadingIndicator();
            }
            else
            {
                EnablePresentation();
            }
        }


        /// <summary>
        /// Sets up the presentation for a new slide based on format and data.
        /// </summary>
        /// <param name="format"></param>
        /// <param name="data"></param>
        public void SetupPresentation(CharacterPresentationFormat format, object data)
        {
            Debug.Log("[AIPresentationViewer] Setting up new presentation slide");
            _isPreparingPresentation = false;
            DisplayLoadingIndicator();
            EnablePresentation();

            var newSlide = Instantiate(_presentationSlidePrefab, _presentationContent.transform);
            _presentationslides.Add(newSlide);

            var slideComponent = newSlide.GetComponent<SlidePresentationViewer>();
            slideComponent.SetupTitle(_presentationTopic);
            if (format == CharacterPresentationFormat.bulletPoints)
            {
                slideComponent.SetupText((string)data);
            }
            else if (format == CharacterPresentationFormat.illustrations)
            {
                slideComponent.SetupImage((string)data);
            }

            NavigateToSlide(_presentationslides.Count); // go to latest slide created

            if (PhotonNetwork.InRoom && !_isApplyingRemoteUpdate)
            {
                EchoNetwork.RaisePresentationViewerUpdate(GetPresentationState(format, data));
            }
        }


        /// <summary>
        /// Navigates to the previous slide in the presentation, if available.
        /// </summary>
        public void PreviousSlide()
        {
            var nextIndex = _currentSlideIndex - 1;
            NavigateToSlide(nextIndex);
        }


        /// <summary>
        /// Navigates to the next slide in the presentation, if available.
        /// </summary>
        public void NextSlide()
        {
            var nextIndex = _currentSlideIndex + 1;
            NavigateToSlide(nextIndex);
        }


        /// <summary>
        /// Navigates to a specific slide in the presentation by index.
        /// </summary>
        /// <param name="index"> Index of the slide to navigate to.</param>
        private void NavigateToSlide(int index)
        {
            if (_presentationslides.Count <= 1)
                return;

            index = Math.Clamp(index, 0, _presentationslides.Count - 1);
            if (index == _currentSlideIndex)
                return;

            _currentSlideIndex = index;

            for (var i = 0; i < _presentationslides.Count; i++)
            {
                _presentationslides[i].SetActive(i == _currentSlideIndex);
            }

            UpdatePresentationNavigation();
        }


        /// <summary>
        /// Updates the navigation buttons and counter based on the current slide index.
        /// </summary>
        private void UpdatePresentationNavigation()
        {
            _presentationNavigation.SetActive((_presentationslides.Count > 1));
            _slideNavigationCounter.text = (_currentSlideIndex + 1).ToString() + '/' + _presentationslides.Count.ToString();
            _previousSlideButton.interactable = (_currentSlideIndex > 0);
            _nextSlideButton.interactable = (_currentSlideIndex < (_presentationslides.Count - 1));
        }


        /// <summary>
        /// Listens for network events related to the presentation viewer event.
        /// </summary>
        private void ListenForNetworkEvents()
        {
            if (!PhotonNetwork.InRoom)
                return;

            PhotonNetwork.NetworkingClient.EventReceived += OnNetworkEvent;
        }


        /// <summary>
        /// Stops listening for network events related to the presentation viewer event.
        /// This method should be called when the component is disabled or destroyed to clean up resources.
        /// </summary>
        private void StopListeningForNetworkEvents()
        {
            if (PhotonNetwork.NetworkingClient == null)
                return;

            PhotonNetwork.NetworkingClient.EventReceived -= OnNetworkEvent;
        }


        /// <summary>
        /// Handles incoming network events related to the presentation viewer event.
        /// </summary>
        /// <param name="data"> Event data containing the state of the presentation viewer.</param>
        private void OnNetworkEvent(EventData data)
        {
            var code = data.Code;
            if (code != (int)MultiplayerEvent.PRESENTATION_VIEWER_UPDATE)
                return;


            var AIPresentationViewerState = JsonConvert.DeserializeObject<AIPresentationViewerState>((string)data.CustomData);

            if (AIPresentationViewerState.minimized)
            {
                MinimizePresentation();
            }
            else
            {
                EnablePresentation();
            }

            var format = new CharacterPresentationFormat(AIPresentationViewerState.format);
            _isApplyingRemoteUpdate = true;
            try
            {
                SetupPresentation(format, AIPresentationViewerState.data);
            }
            finally
            {
                _isApplyingRemoteUpdate = false;
            }
        }


        /// <summary>
        /// Creates a serializeable data structure with the current presentation viewer state.
        /// </summary>
        /// <param name="format"> The format of the presentation (e.g. bulletPoints or illustrations).</param>
        /// <param name="data"> The data associated with the presentation (e.g. text or image).</param>
        /// <returns></returns>
        private AIPresentationViewerState GetPresentationState(string format, object data)
        {
            return new AIPresentationViewerState()
            {
                minimized = _isMinimized,
                format = format,
                data = (string)data
            };
        }




        private IEnumerator MaximizePresentationRoutine()
        {
            _isMinimized = false;
            var preferedHeight = _layoutElement.preferredHeight;
            const float targetPreferedHeight = 0f;
            var flexibleHeight = _layoutElement.flexibleHeight;
            const float targetFlexibleHeight = 1f;

            var time = Time.time;
            var duration = EXPAND_ANIMATION_DURATION;
            while (Time.time < time + duration)
            {
                var factor = (Time.time - time) / duration;
                factor = EasingFunctions.easeInSine(factor);
                _layoutElement.preferredHeight = Mathf.Lerp(preferedHeight, targetPreferedHeight, factor);
                _layoutElement.flexibleHeight = Mathf.Lerp(flexibleHeight, targetFlexibleHeight, factor);
                yield return null;
            }

            _isMaximized = true;
            _maximizeRoutine = null;

            _presentationContent.SetActive(true);
            _presentationNavigation.SetActive((_presentationslides.Count > 1) && !_isPreparingPresentation);
        }



        private IEnumerator MinimizePresentationRoutine(Action callback = null)
        {
            _isMaximized = false;

            _presentationContent.SetActive(false);
            _presentationNavigation.SetActive(false);
            DisplayLoadingIndicator(false);

            var preferedHeight = _layoutElement.preferredHeight;
            const float targetPreferedHeight = MINIMIZED_HEIGHT;
            var flexibleHeight = _layoutElement.flexibleHeight;
            const float targetFlexibleHeight = 0f;

            var time = Time.time;
            var duration = EXPAND_ANIMATION_DURATION;
            while (Time.time < time + duration)
            {
                var factor = (Time.time - time) / duration;
                factor = EasingFunctions.easeInSine(factor);
                _layoutElement.preferredHeight = Mathf.Lerp(preferedHeight, targetPreferedHeight, factor);
                _layoutElement.flexibleHeight = Mathf.Lerp(flexibleHeight, targetFlexibleHeight, factor);
                yield return null;
            }

            _isMinimized = true;
            _minimizeRoutine = null;

            callback?.Invoke();
        }
    }
}
