/*
 * Links a navigation input provider to a string parameter whose values are element titles. When
 * the user navigates, the provider reports the newly selected GameObject. That object is mapped to
 * its element's title, or to "None" for null, and written as a user value, but only while linked
 * under EXPLORE or GUIDE_PLAYER. In the other direction, state changes that pass a source filter
 * push the current value back into the provider through OverrideState. Titles and objects are
 * matched by linear scans of _elements, where the first match wins. The JSON lists "None" and
 * every title.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Echo.Scenario.InputProviders;

namespace Echo.Scenario
{
    public class ParameterElementNavigation : ParameterComponent<ElementNavigationInstance>, IUserInputParameter
    {
        /// <summary>
        /// Pairs a title, which is the value stored in the parameter, with the object the provider
        /// selects.
        /// </summary>
        [Serializable]
        private struct Element
        {
            public string title;
            public GameObject gameObject;
        }

        [Header("Graphic Values")]
        [SerializeField]
        private Element[] _elements;
        [SerializeField]
        private ElementNavigationInputProvider _inputProvider;

        public ParameterInputProvider GetInputProvider()
        {
            return _inputProvider;
        }

        private void OnEnable()
        {
            // All five events share one handler, because only the resulting selection matters, not
            // the direction.
            _inputProvider.Resetting += OnNavigate;
            _inputProvider.NavigatingUp += OnNavigate;
            _inputProvider.NavigatingDown += OnNavigate;
            _inputProvider.NavigatingLeft += OnNavigate;
            _inputProvider.NavigatingRight += OnNavigate;
        }

        private void OnDisable()
        {
            _inputProvider.Resetting -= OnNavigate;
            _inputProvider.NavigatingUp -= OnNavigate;
            _inputProvider.NavigatingDown -= OnNavigate;
            _inputProvider.NavigatingLeft -= OnNavigate;
            _inputProvider.NavigatingRight -= OnNavigate;
        }

        public override void OnChangeStateRequest(ParameterStateChange change)
        {
            if (change.IsEmpty)
            {
                return;
            }

            // Cases: a LOCAL_VALUE or an editor change is always applied, and a remote change is
            // applied only on a component whose synchronization is not NETWORK. This component's
            // own user changes are skipped, since the provider already shows that selection.
            var sourceIsNetworkAndCurrentComponentIsNotNetwork =
                change.changeType != ChangeType.LOCAL_VALUE &&
                !change.IsEditorChange && (change.IsMine  || Synchronization == ParameterComponentSynchronization.NETWORK);
            if (sourceIsNetworkAndCurrentComponentIsNotNetwork)
            {
                // Ignore
                return;
            }

            // Scenario Value stream
            SetNavigationManually(Instance.currentValue);
        }

        public override void AddFieldsToJson(JObject json)
        {
            base.AddFieldsToJson(json);
            json["generatesUserValues"] = true;

            // Add none element
            AddEnumValueToJson(json, "None");

            foreach (var element in _elements)
            {
                AddEnumValueToJson(json, element.title);
            }
        }

        private void SetNavigationManually(string newValue)
        {
            // An empty value leaves the provider unchanged; it is the same value that was passed
            // in as newValue.
            if (Instance.currentValue == string.Empty)
            {
                return;
            }

            if (ParameterEnumValues.IsNoneString(newValue))
            {
                // A null override clears the provider's selection.
                _inputProvider.OverrideState(null);
                return;
            }

            if (!TryGetElement(newValue, out var element))
            {
                Debug.LogWarning($"Failed to find element with title {newValue} in {name}");
                return;
            }

            _inputProvider.OverrideState(element.gameObject);
        }

        /// <summary>
        /// Finds an element by title; with duplicate titles the first one wins.
        /// </summary>
        private bool TryGetElement(string value, out Element element)
        {
            foreach (var e in _elements)
            {
                if (e.title == value)
                {
                    element = e;
                    return true;
                }
            }

            element = default;
            return false;
        }

        /// <summary>
        /// Finds an element by object, for mapping the provider's selection back to a title.
        /// </summary>
        private bool TryGetElement(GameObject value, out Element element)
        {
            foreach (var e in _elements)
            {
                if (e.gameObject == value)
                {
                    element = e;
                    return true;
                }
            }

            element = default;
            return false;
        }

        private void OnNavigate(GameObject newSelectedGameObject)
        {
            var controller = Instance.Controller;
            if (!Instance.IsLinked ||
                (controller != ParameterController.EXPLORE && controller != ParameterController.GUIDE_PLAYER))
            {
                // Editor should not get here 
                return;
            }

            var actorNumber = Instance.ControllerActorNumber;

            // A null selection is written as "None".
            if (newSelectedGameObject == null)
            {
                var noElementStringValue = StringValue.User("None", actorNumber);
                Instance.SetValue(noElementStringValue);
                return;
            }

            if (!TryGetElement(newSelectedGameObject, out var element))
            {
                // An object that is not in _elements is logged and no value is written.
                Debug.LogWarning($"Failed to find element with game object {newSelectedGameObject} in {name}");
                return;
            }

            var stringValue = StringValue.User(element.title, actorNumber);
            Instance.SetValue(stringValue);
        }
    }
}
