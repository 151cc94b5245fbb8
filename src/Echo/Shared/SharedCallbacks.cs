using System;
using Echo.Scenario;

namespace Echo.Shared
{
    /// <summary>
    /// Passes the events of the platform and scenario data providers on to the shared scene components,
    /// which don't know the providers of the app they run in.
    /// </summary>
    public static class SharedCallbacks
    {
        public static event Action<IPlatformDataProvider> ScenarioLoaded;
        public static event Action<IScenarioDataProvider> ScenarioDataProvided;
        public static event Action<IScenarioDataProvider> ScenarioReset;

        public static void AddCallbackProvider(object provider)
        {
            if (provider is IPlatformDataProvider platformDataProvider)
            {
                platformDataProvider.ContentLoaded += () => ScenarioLoaded?.Invoke(platformDataProvider);
            }

            if (provider is IScenarioDataProvider scenarioDataProvider)
            {
                scenarioDataProvider.ScenarioReset += () => ScenarioReset?.Invoke(scenarioDataProvider);
                ScenarioDataProvided?.Invoke(scenarioDataProvider);
            }
        }
    }
}
