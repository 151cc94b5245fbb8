/*
 * Enables or disables a snap zone after a scenario loads, depending on the app type from the
 * platform data provider. Awake subscribes to the scenario-loaded callback and falls back to the
 * SnapZone on the same GameObject, and OnDestroy unsubscribes. On load, the zone is first enabled
 * and given the optional starting item, then released and disabled if the platform does not match.
 */
using UnityEngine;
using BNG;

namespace Echo.Shared.ThirdParty
{
    /// <summary>
    /// Component to enable a snap zone based on the platform.
    /// </summary>
    public class EnableSnapZoneOnPlatform : MonoBehaviour
    {
        [Header("Settings")]
        [SerializeField] private EchoAppType _platform;

        [Space]
        [SerializeField, Tooltip("The snap zone to enable/disable. If not set, the current game object's will be used.")]
        private SnapZone _snapZone;

        [SerializeField] private Optional<Grabbable> _startingItem;

        private void Awake()
        {
            SharedCallbacks.ScenarioLoaded += OnScenarioLoaded;

            if (_snapZone == null)
            {
                _snapZone = GetComponent<SnapZone>();
            }
        }

        private void OnDestroy()
        {
            SharedCallbacks.ScenarioLoaded -= OnScenarioLoaded;
        }

        private void OnScenarioLoaded(IPlatformDataProvider platformDataProvider)
        { 
            EchoAppType appType = platformDataProvider.GetAppType();

            // An UNKNOWN app type leaves the zone in whatever state it already had, and the
            // warning is logged only outside the Editor.
            if (appType == EchoAppType.UNKNOWN)
            {
                if (!Application.isEditor)
                {
                    Debug.LogWarning("Platform data provider returned UNKNOWN app type.");
                }
                
                return;
            }

            // DEV_ENVIRONMENT enables the zone on any platform; otherwise only a match with
            // _platform does, so a mismatched app type gives false.
            bool enabledValue = appType == EchoAppType.DEV_ENVIRONMENT || appType == _platform;

            SetupSnapZone(enabledValue);
        }

        private void SetupSnapZone(bool enabledValue)
        {
            // The zone is switched on before grabbing so the starting item can snap in, even when
            // it will be disabled right after.
            _snapZone.enabled = true;

            if (_startingItem.HasValue)
            {
                _snapZone.GrabGrabbable(_startingItem.Value);
            }

            if (!enabledValue)
            {
                DisableSnapZone();
            }
        }

        private void DisableSnapZone()
        {
            if (_startingItem.HasValue)
            {
                // Only a starting item was snapped by this component, so release happens only in
                // that case.
                _snapZone.ReleaseAll();
            }

            _snapZone.enabled = false;
        }
    }
}
