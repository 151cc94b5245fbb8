using Newtonsoft.Json.Linq;
using UnityEngine;
using Echo.Scenario.Constraints;

namespace Echo.Scenario
{
    /// <summary>
    /// Constraints are collected with GetComponents on this same GameObject, and only one parameter
    /// component may live there.
    /// </summary>
    [DisallowMultipleComponent]
    public abstract class ParameterComponentBase : MonoBehaviour
    {
        public const string INSTANCE_FIELD_NAME = "_instance";
        /// <summary>
        /// Must equal the name of the field declared below. Renaming one without the other breaks
        /// anything that finds the field by this string.
        /// </summary>
        public const string SYNCHRONIZATION_FIELD_NAME = "_synchronization";
        public const string SCALING_METHOD_FIELD_NAME = "_scalingMethod";
        public const string SPRITE_RETRIEVAL_METHOD_FIELD_NAME = "_spriteRetrieval";
        public const string VIDEO_RETRIEVAL_METHOD_FIELD_NAME = "_videoRetrieval";

        [Header("Base Settings")]
        [SerializeField]
        private ParameterComponentSynchronization _synchronization;
        /// <summary>
        /// Filled in OnLinkedToInstance. The unlink, reinitialize and constraint methods read it,
        /// so they must run only after linking.
        /// </summary>
        private ParameterConstraint[] _constraints;
        private ParameterController _controller;

        public ParameterComponentSynchronization Synchronization => _synchronization;

        public abstract ParameterInstance GetBaseInstance();
        public abstract void SetInstance(ParameterInstance instance);

        public abstract void ResetInstance();

        public abstract void OnChangeStateRequest(ParameterStateChange change);

        public virtual void OnPause()
        {
            // Do nothing here
        }

        public virtual void OnContinue()
        {
            // Do nothing here
        }

        public virtual void OnStop()
        {
            // Do nothing here
        }

        /// <summary>
        /// Used to add parameter specific fields to the node information in the json file.
        /// This method is called automatically, you do not need to explicitly call this.
        /// </summary>
        public virtual void AddFieldsToJson(JObject json)
        {
            // mediaUsage and userValues can be overwritten if necessary
            json["mediaUsage"] = 0;
            // Components that produce user values call base first and then set this to true.
            json["generatesUserValues"] = false;
        }

        protected void AddWildcardToJson(JObject json, string key, JToken value)
        {
            // The key is created only when the first wildcard is added, so nodes without wildcards
            // leave it out of the JSON.
            if (!json.ContainsKey("wildcards"))
            {
                json["wildcards"] = new JObject();
            }

            json["wildcards"][key] = value;
        }

        /// <summary>
        /// Values are appended in call order and duplicates are not filtered, so the caller fixes
        /// the order (for example "None" first).
        /// </summary>
        protected void AddEnumValueToJson(JObject json, JToken value)
        {
            if (!json.ContainsKey("enumvalues"))
            {
                json["enumvalues"] = new JArray();
            }

            ((JArray) json["enumvalues"]).Add(value);
        }

        protected void AddKeyValuePairToJson(JObject json, string key, JToken value)
        {
            if (!json.ContainsKey("keyvaluepairs"))
            {
                json["keyvaluepairs"] = new JObject();
            }

            json["keyvaluepairs"][key] = value;
        }

        /// <summary>
        /// Called when the parameter component is linked to a parameter instance.
        /// This is useful for when you need to keep a reference to the instance.
        /// Also useful for showing specific states depending on whether this component is an editor,
        /// or participant node
        /// </summary>
        public virtual void OnLinkedToInstance(ParameterController controller)
        {
            _controller = controller;
            // Constraints are fetched again on every link, so constraints added since the last
            // link are included.
            _constraints = GetComponents<ParameterConstraint>();

            foreach (ParameterConstraint constraint in _constraints)
            {
                constraint.OnLinkedToComponent(this);
            }
        }

        /// <summary>
        /// Called just before the parameter component is unlinked from a parameter instance.
        /// This is useful for removing things that should only be on after linking like listeners
        /// </summary>
        public virtual void OnBeforeUnlinkFromInstance()
        {
            foreach (ParameterConstraint constraint in _constraints)
            {
                constraint.OnBeforeUnlinkFromComponent(this);
            }
        }
        /// <summary>
        /// Called by the Instance to let the Component know that it should reset internal states.
        /// Useful for objects like query based inputs that only query on certain states
        /// </summary>
        public virtual void OnReInitialize()
        {
            foreach (ParameterConstraint constraint in _constraints)
            {
                constraint.OnReInitialize(this);
            }
        }

        public void ClearConstraint()
        {
            // Guides return before touching any constraint.
            if (_controller == ParameterController.GUIDE)
            {
                // Guides should have no constraint
                return;
            }

            foreach (var constraint in _constraints)
            {
                if (constraint.IsActive)
                {
                    constraint.Remove(this);
                }
            }
        }

        public void UpdateConstraint()
        {
            if (_controller == ParameterController.GUIDE)
            {
                // Guides should have no constraint
                return;
            }

            foreach (var constraint in _constraints)
            {
                constraint.OnValueUpdate(this);
            }
        }

        /// <summary>
        /// If constrained, returns true
        /// </summary>
        public bool EvaluateConstraint()
        {
            if (_controller == ParameterController.GUIDE)
            {
                // Guides should have no constraint
                return false;
            }

            // Every constraint is evaluated without short-circuiting, so each one sees the value.
            // The result is true if any reports a constraint, and false when there are none.
            var result = false;
            foreach (var constraint in _constraints)
            {
                if (constraint.Evaluate(this))
                {
                    result = true;
                }
            }

            return result;
        }
    }
}
