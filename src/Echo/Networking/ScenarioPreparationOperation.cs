/*
 * Reports scenario preparation on the explore application as a percentage plus a completion
 * callback. Its coroutine sets the percentage to full, waits one frame, then marks itself done and
 * invokes OnComplete. The members for counting prefab preloads and building prefab keys are not
 * called by that coroutine. The constructor throws if the app is not the explore application.
 */
using System;
using System.Collections;
using Echo.AI;
using Echo.Scenario;
using Photon.Pun;
using UnityEngine;
using OpenUtility.Data;

namespace Echo.Networking
{
    public class ScenarioPreparationOperation
    {
        /// <summary>
        /// A plain delegate field, so it can be assigned after construction; the coroutine invokes
        /// it only after a one-frame wait.
        /// </summary>
        public System.Action OnComplete;
        public bool IsDone { get; private set; }
        public float TotalPercentage { get; private set; }

        private readonly ScenarioLoadInfo _scenarioInfo;
        private int _prefabsToPreLoad;
        private int _prefabsPreLoaded;

        public ScenarioPreparationOperation(ScenarioLoadInfo scenarioInfo)
        {
            _scenarioInfo = scenarioInfo;

            if (!EchoExplore.IsExploreApplication)
            {
                throw new InvalidOperationException(
                    "ScenarioPreparationOperation is only available on the Explore application.");
            }

            // The app type is checked before the coroutine starts, so a disallowed construction
            // throws without starting any work.
            EchoApp.Coroutine(PrepareScenarioContent());
        }

        private IEnumerator PrepareScenarioContent()
        {
            TotalPercentage = 1f;
            // Marking the operation done and invoking OnComplete happen at least one frame after
            // the coroutine begins.
            yield return null;

            IsDone = true;
            OnComplete?.Invoke();
        }

        /// <summary>
        /// Counts each preload as finished whether it succeeded or not; a failure only logs a
        /// warning. Example: 2 of 4 gives 0.5, and Clamp01 keeps the value within 0 to 1.
        /// </summary>
        private void OnPrefabPreLoaded(OpenUtility.Data.RequestResult result)
        {
            if (!result.success)
            {
                Debug.LogWarning(
                    $"Failed to preload AI character prefab for scenario preparation: {result.error}");
            }

            _prefabsPreLoaded++;
            TotalPercentage = Mathf.Clamp01(_prefabsPreLoaded / (float)_prefabsToPreLoad);
        }

        /// <summary>
        /// A guide always gets the "PUN_" prefix. An explore gets "Local_" in an individual session
        /// and "PUN_" in a team session, followed by the enum name. Unknown values throw.
        /// </summary>
        private string GetPrefabKeyForCharacterType(AICharacterType characterType)
        {
            var characterTypeString = characterType.ToString();

            switch (EchoApp.GetAppType())
            {
                case EchoAppType.GUIDE:
                    return $"PUN_{characterTypeString}";
                case EchoAppType.EXPLORE:
                    switch (EchoExplore.SessionType)
                    {
                        case ExploreSessionType.INDIVIDUAL:
                            return $"Local_{characterTypeString}";
                        case ExploreSessionType.TEAM:
                            return $"PUN_{characterTypeString}";
                        default:
                            throw new ArgumentOutOfRangeException(nameof(ExploreSessionType));
                    }
                default:
                    throw new ArgumentOutOfRangeException(nameof(EchoAppType));
            }
        }

        private bool IsComplete()
        {
            // The exact comparison holds when the preloaded count equals the expected count,
            // because n/n is exactly 1 as a float.
            return TotalPercentage == 1f;
        }
    }
}
