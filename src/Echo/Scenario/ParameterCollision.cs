/*
 * Turns collision events from several state providers into user values of a collision parameter.
 * Listeners are added in OnEnable and removed in OnDisable. A change is forwarded only while the
 * instance is linked and controlled as EXPLORE or GUIDE_PLAYER. Colliding from any one provider is
 * written at once, but None is written only once every provider reports None. Incoming state
 * requests are ignored, and the JSON lists each CollisionState name as an allowed value and marks
 * the parameter as one that generates user values.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Events;

namespace Echo.Scenario
{
    public class ParameterCollision : ParameterComponent<CollisionInstance>
    {
        [Header("Graphic Values")]
        [SerializeField]
        private CollisionStateProvider[] _stateProviders;

        private void OnEnable()
        {
            foreach (var provider in _stateProviders)
            {
                provider.CollisionStateChanged.AddListener(OnCollisionStateChanged);
            }
        }

        private void OnDisable()
        {
            foreach (var provider in _stateProviders)
            {
                provider.CollisionStateChanged.RemoveListener(OnCollisionStateChanged);
            }
        }

        /// <summary>
        /// Reinitializing also resets each provider, so their CurrentState values start over
        /// together with the constraints.
        /// </summary>
        public override void OnReInitialize()
        {
            base.OnReInitialize();
            foreach (var stateProvider in _stateProviders)
            {
                stateProvider.OnReInitialize();
            }
        }

        /// <summary>
        /// Values flow only outward from the providers to the instance; nothing is applied back.
        /// </summary>
        public override void OnChangeStateRequest(ParameterStateChange change)
        {
        }

        public override void AddFieldsToJson(JObject json)
        {
            base.AddFieldsToJson(json);
            json["generatesUserValues"] = true;

            // Allowed values come from the enum names, so adding a CollisionState member adds a
            // JSON value.
            var collisionStates = System.Enum.GetNames(typeof(CollisionState));
            foreach (var state in collisionStates)
            {
                AddEnumValueToJson(json, state);
            }
        }

        private void OnCollisionStateChanged(CollisionState newState)
        {
            var controller = Instance.Controller;

            // Other controllers, and unlinked instances, ignore collision events.
            if (!Instance.IsLinked ||
                (controller != ParameterController.EXPLORE &&
                 controller != ParameterController.GUIDE_PLAYER))
            {
                return;
            }

            var actorNumber = Instance.ControllerActorNumber;
            switch (newState)
            {
                case CollisionState.None:

                    // Not colliding with any, like None, must check all stateproviders.
                    var noCollisionDetected = true;
                    // Example: provider A is still colliding and provider B has just reported
                    // None; A is not None, so nothing is written and the value stays Colliding.
                    foreach (var sp in _stateProviders)
                    {
                        if (sp.CurrentState != CollisionState.None)
                        {
                            noCollisionDetected = false;
                            break;
                        }
                    }

                    if (noCollisionDetected)
                    {
                        var noneStringValue = StringValue.User("None", actorNumber);
                        Instance.SetValue(noneStringValue);
                    }

                    break;

                case CollisionState.Colliding:

                    // Colliding
                    var stringValue = StringValue.User(CollisionState.Colliding.ToString(), actorNumber);
                    // Written on every Colliding event, even if the value is already Colliding.
                    Instance.SetValue(stringValue);
                    break;
            }
        }

        /// <summary>
        /// Context menu entries simulate events in the editor; they still pass the linked and
        /// controller check.
        /// </summary>
        [ContextMenu("SetColliding")]
        private void SetColliding()
        {
            OnCollisionStateChanged(CollisionState.Colliding);
        }

        [ContextMenu("SetNoCollision")]
        private void SetNoCollision()
        {
            OnCollisionStateChanged(CollisionState.None);
        }
    }
}
