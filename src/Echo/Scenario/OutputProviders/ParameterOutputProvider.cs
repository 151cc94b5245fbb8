/*
 * Base for components that mirror a parameter instance. It subscribes to the instance's Changed
 * event and forwards value changes to the abstract OnInstanceValueChanged. Awake picks the
 * configured parameter, OnEnable hooks its link events, and the first link runs OnInitialize,
 * which finds the scenario data provider and subscribes to evaluation and reset. When overrides
 * are enabled, each evaluation picks the first valid override whose condition holds and follows
 * its component instead. An evaluation with no match, or a scenario reset, returns to the
 * configured one. OnDisable undoes both hooks.
 */
using UnityEngine;
using Echo.Shared;
using UnityEngine.Events;

using static Echo.Shared.TaggedGameObjects;

namespace Echo.Scenario.OutputProviders
{

    public abstract class ParameterOutputProvider<T> : MonoBehaviour where T : ParameterInstance
    {
        /// <summary>
        /// One override: a condition checked against scenario data, the component to follow while
        /// it holds, and whether the subclass callbacks run when it is applied or removed.
        /// </summary>
        [System.Serializable]
        struct OverrideData
        {
            public RawConditionData     condition;
            public ParameterComponent<T>    component;

            public bool   callback;        
        }



        [Header("Parameter")]
        [SerializeField]
        ParameterComponent<T>   _parameter;

        [Header("Component Override")]
        [SerializeField]
        bool            _useOverride;

        [SerializeField]
        OverrideData[]  _overrideData;

        IScenarioDataProvider _scenarioDataProvider;

        /// <summary>
        /// The component currently followed. It equals _parameter unless an override is active.
        /// </summary>
        ParameterComponent<T>   _runtimeParameter;
        /// <summary>
        /// Nullable so that "no override applied" differs from a default struct.
        /// </summary>
        OverrideData? _currentOverride;

        /// <summary>
        /// Makes OnInitialize run only on the first link over the component's lifetime.
        /// </summary>
        bool            _isInitialized;
        T               _runtimeParameterInstance; 



        protected abstract void OnInstanceValueChanged(T instance, ChangeType type);

        /// <summary>
        /// Awake runs before OnEnable, so the runtime parameter is set before
        /// HookIntoRuntimeParameter reads it.
        /// </summary>
        protected virtual void Awake()
        {
            SetRuntimeParameter(_parameter); 
        }

        private void OnEnable()
        {
            HookIntoRuntimeParameter();
        }

        private void OnDisable()
        {
            UnhookFromRuntimeParameter();
            // Clearing the provider lets SetInstance hook evaluation again after re-enabling.
            UnhookFromScenarioEvaluation();
        }



        /// <summary>
        /// Unhook, swap and rehook in that order so the old component's events stop reaching this
        /// object, then force a USER_VALUE refresh so the display reflects the new component.
        /// </summary>
        private void UpdateRuntimeParameter(ParameterComponent<T> newParameter)
        {
            UnhookFromRuntimeParameter();
            SetRuntimeParameter(newParameter);
            HookIntoRuntimeParameter();

            OnInstanceValueChanged(_runtimeParameterInstance, ChangeType.USER_VALUE);
        }
        private void ResetToDefaultRuntimeParameter()
        {
            UnhookFromRuntimeParameter();
            SetRuntimeParameter(_parameter);
            HookIntoRuntimeParameter();

            OnInstanceValueChanged(_runtimeParameterInstance, ChangeType.USER_VALUE);
        }



        protected virtual void OnInitialize(T instance)
        {
            HookIntoScenarioEvaluation(instance);

            _isInitialized = true;
        }
        protected virtual void OnOverrideCallback(ParameterComponent<T> newComponent) { }
        protected virtual void OnResetFromOverrideCallback() { }

        protected virtual void OnScenarioEvaluated(IScenarioDataProvider provider, SimulationType type) { }
        protected virtual void OnScenarioDataReset(IScenarioDataProvider provider) { }


        /// <summary>
        /// Re-evaluates the override choice on every scenario evaluation before the subclass hook
        /// runs.
        /// </summary>
        private void OnScenarioEvaluated(SimulationType type)
        {
            if (_useOverride)
            {
                DetermineComponentBasedOnOverrideOptions();
            }

            OnScenarioEvaluated(_scenarioDataProvider, type);
        }

        /// <summary>
        /// Returns to the configured parameter only if another one is being followed.
        /// </summary>
        private void OnScenarioDataReset()
        {
            if(_runtimeParameter != _parameter)
            {
                ResetToDefaultRuntimeParameter();
            }

            OnScenarioDataReset(_scenarioDataProvider);
        }

        

        private void DetermineComponentBasedOnOverrideOptions()
        {
            // Array order is priority: the first matching entry wins.
            if (TryGetOverride(out OverrideData data))
            {
                OnOverrideConditionIsMet(data);
                return;
            } 

            OnOverrideConditionIsNotMet();
        }

        private bool TryGetOverride(out OverrideData result)
        {
            // With two entries where the first has invalid data and the second's condition holds,
            // the first is logged and skipped and the second is returned.
            for (int i = 0; i < _overrideData.Length; i++)
            {
                OverrideData data   = _overrideData[i];
                RawConditionData cd = data.condition;

                // Skip any conditions that are invalid...
                if (!cd.IsValid())
                {
                    Debug.LogWarning("Invalid condition data for output provider " + gameObject.name + " found during determining override."); 

                    continue;
                }

                string parameterId                  = cd.parameter.interactableIdentifier;
                string parameterTitle               = cd.parameter.parameterTitle;
                ComparisonOperator comparisonOperator     = cd.comparison;

                // The stored value is parsed into its declared data type, then compared to the
                // scenario value by the data provider.
                var parameterValue = JValueUtility.ParseToParameterDataType(cd.value, cd.dataType);

                // Check if the actual condition is met...
                if (_scenarioDataProvider.CompareToScenarioValue(parameterId, parameterTitle, comparisonOperator, parameterValue))
                {
                    result = data;
                    return true;
                }
            }

            result = default;
            return false;
        }

        private void OnOverrideConditionIsMet (OverrideData data)
        {
            if (data.callback)
            {
                // The callback runs before the swap, so subclass state (such as inverted ranges)
                // is ready when UpdateRuntimeParameter pushes the refresh.
                OnOverrideCallback(data.component);
            }
            
            UpdateRuntimeParameter(data.component);

            _currentOverride = data;
        }

        /// <summary>
        /// Without a prior override there is nothing to undo, so neither the reset callback nor the
        /// swap runs.
        /// </summary>
        private void OnOverrideConditionIsNotMet()
        {
            // Check if there was a previous override and skip resetting and
            // calling the reset callback if there wasn't...
            if(_currentOverride == null)
            {
                return;
            }    

            if (_currentOverride.Value.callback)
            {
                OnResetFromOverrideCallback();
            }

            ResetToDefaultRuntimeParameter();

            _currentOverride = null;
        }

        /// <summary>
        /// Adopts a newly linked instance and refreshes the output at once.
        /// </summary>
        private void OnLinkedToInstance(T instance)
        {
            SetInstance(instance);

            OnInstanceValueChanged(_runtimeParameterInstance, ChangeType.USER_VALUE);
        }

        private void OnBeforeUnlinkFromInstance(T instance)
        {
            // Drops the subscription and the reference before the instance is unlinked.
            _runtimeParameterInstance.Changed -= OnParameterChanged;
            _runtimeParameterInstance = null;
        }

        /// <summary>
        /// The first link initializes, which includes hooking evaluation. Later links rehook
        /// evaluation only when no provider is held, as after OnDisable or a failed lookup.
        /// </summary>
        private void SetInstance(T instance)
        {
            if (!_isInitialized)
            {
                OnInitialize(instance);
            }
            else if (_scenarioDataProvider == null)
            {
                HookIntoScenarioEvaluation(instance);
            }

            _runtimeParameterInstance = instance;
            _runtimeParameterInstance.Changed += OnParameterChanged;
        }

        private void OnParameterChanged(Newtonsoft.Json.Linq.JObject change)
        {
            // The change type is read from the "changeType" key, and changes that are not value
            // changes are ignored.
            ChangeType type = JValueUtility.EnumValue<ChangeType>(change["changeType"]);

            if (!ParameterUtility.IsValueChangeType(type))
            {
                return;
            }

            OnInstanceValueChanged(_runtimeParameterInstance, type);
        }


        private void SetRuntimeParameter(ParameterComponent<T> parameter)
        {
            _runtimeParameter = parameter;
        }

        /// <summary>
        /// GUIDE-controlled parameters are never followed. An instance already linked is adopted
        /// now, since LinkedToInstance will not fire for that earlier link.
        /// </summary>
        private void HookIntoRuntimeParameter()
        {
            // Hooking into the runtime parameter for a guide parameter is silly...
            if(_runtimeParameter.Instance.Controller == ParameterController.GUIDE)
            {
                return;
            }

            if (_runtimeParameter.Instance.IsLinked)
            {
                SetInstance(_runtimeParameter.Instance);
            }

            _runtimeParameter.LinkedToInstance += OnLinkedToInstance;

            _runtimeParameter.BeforeUnlinkFromInstance += OnBeforeUnlinkFromInstance;
        }

        private void UnhookFromRuntimeParameter()
        {
            // Null only when no parameter was ever assigned.
            if (_runtimeParameter == null)
            {
                return;
            }

            // Hooking into the runtime parameter for a guide parameter is silly...
            if (_runtimeParameter.Instance.Controller == ParameterController.GUIDE)
            {
                return;
            }

            if (_runtimeParameter.Instance.IsLinked)
            {
                _runtimeParameter.Instance.Changed -= OnParameterChanged;
            }

            _runtimeParameter.LinkedToInstance -= OnLinkedToInstance;
            _runtimeParameter.BeforeUnlinkFromInstance -= OnBeforeUnlinkFromInstance;
        }


        private void HookIntoScenarioEvaluation(T instance)
        {
            // Searches the children of Provider, including inactive ones. If none is found,
            // evaluation and reset events never arrive, so overrides are never applied.
            _scenarioDataProvider = Provider.GetComponentInChildren<IScenarioDataProvider>(true);
        
            if(_scenarioDataProvider == null)
            {
                Debug.LogWarning("[OutputProvider] Could not find scenario data provider for output provider " + this.gameObject.name + " for " + instance.Title + ".");
                return;
            }

            _scenarioDataProvider.ScenarioEvaluated += OnScenarioEvaluated;
            _scenarioDataProvider.ScenarioReset += OnScenarioDataReset;
        }

        private void UnhookFromScenarioEvaluation()
        {
            if(_scenarioDataProvider == null)
            {
                return;
            }

            _scenarioDataProvider.ScenarioEvaluated -= OnScenarioEvaluated; 
            _scenarioDataProvider.ScenarioReset -= OnScenarioDataReset;

            // Cleared so a later SetInstance knows to hook again.
            _scenarioDataProvider = null; 
        }
    }

} 
