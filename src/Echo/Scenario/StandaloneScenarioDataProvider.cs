/*
 * Implements IScenarioDataProvider on top of a ScenarioPlayer passed to Initialize, and registers
 * itself with SharedCallbacks in Awake. It forwards the player's evaluation event. A change to the
 * RELOADED state becomes ScenarioReset, which ScenarioReloadProvider waits for before clearing its
 * reloading flag. Parameter queries find an interactable by identifier among the player's
 * components, then a parameter by title.
 */
using Echo.Shared;
using UnityEngine;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

#nullable enable

namespace Echo.Scenario
{
    public class StandaloneScenarioDataProvider : MonoBehaviour, IScenarioDataProvider
    {
        private ScenarioPlayer? _scenarioPlayer;

        public event Action<SimulationType>? ScenarioEvaluated;
        public event Action? ScenarioReset;

        private void Awake()
        {
            SharedCallbacks.AddCallbackProvider(this);
        }

        /// <summary>
        /// Must run before reload requests or parameter queries, which throw until a player is set.
        /// </summary>
        public void Initialize(ScenarioPlayer scenarioPlayer)
        {
            _scenarioPlayer = scenarioPlayer;
            _scenarioPlayer.ScenarioEvaluated += OnScenarioEvaluated;
            _scenarioPlayer.ScenarioStateChanged += OnScenarioStateChanged;
        }

        public ScenarioPlayerData GetPlayerData()
        {
            // Returns fixed values that do not depend on the player.
            return new ScenarioPlayerData(1, 1, 1);
        }

        public void RequestReload(ScenarioReloadType reloadType)
        {
            if (_scenarioPlayer == null)
            {
                throw new InvalidOperationException("Scenario player is not initialized.");
            }

            _scenarioPlayer.ReloadScenario(reloadType);
        }

        public bool CanInteractWithScenario()
        {
            // Before Initialize this reports true; after it, only the STARTED state allows
            // interaction.
            return _scenarioPlayer == null || _scenarioPlayer.CurrentState == ScenarioState.STARTED;
        }

        public bool CompareToScenarioValue(string interactableIdentifier, string parameterTitle, ComparisonOperator comparison, JValue value)
        {
            if (_scenarioPlayer == null)
            {
                throw new InvalidOperationException("Scenario player is not initialized.");
            }

            var parameter = GetParameter(interactableIdentifier, parameterTitle);

            // A missing interactable or parameter makes the comparison false rather than throwing.
            if (parameter == null)
            {
                return false;
            }

            return parameter.GetCurrentJValue().CompareValues(value, comparison);
        }

        public ParameterInstance? GetParameter(string interactableIdentifier, string parameterTitle)
        {
            if (_scenarioPlayer == null)
            {
                throw new InvalidOperationException("Scenario player is not initialized.");
            }

            var interactable = InteractableUtility.FindInteractableInstance(GetInteractables(), interactableIdentifier);

            // An unknown interactable returns null silently. A known interactable that lacks the
            // parameter logs an error before returning null.
            if (interactable == null)
            {
                return null;
            }

            var parameter = interactable.GetParameter(parameterTitle);

            if (parameter == null)
            {
                Debug.LogError($"Parameter with title {parameterTitle} not found on interactable with identifier {interactableIdentifier}.");
                return null;
            }

            return parameter;
        }

        public InteractableInstance[] GetInteractables()
        {
            if (_scenarioPlayer == null)
            {
                // Unlike the other queries, an uninitialised provider returns an empty array here
                // instead of throwing.
                return Array.Empty<InteractableInstance>();
            }

            var components = _scenarioPlayer.ScenarioInteractableComponents;
            
            // Each component is mapped to its Instance; an empty component list returns the shared
            // empty array.
            return components.Count == 0 ? Array.Empty<InteractableInstance>() : components.Select(comp => comp.Instance).ToArray();
        }

        private void OnScenarioEvaluated(SimulationType type)
        {
            ScenarioEvaluated?.Invoke(type);
        }

        private void OnScenarioStateChanged(ScenarioState newState)
        {
            // Other state changes are ignored; only RELOADED raises ScenarioReset.
            if (newState == ScenarioState.RELOADED)
            {
                ScenarioReset?.Invoke();
            }
        }
    }
}
