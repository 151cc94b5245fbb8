using System.Collections.Generic;
using Echo;
using UnityEngine;

/// <summary>
/// Base of the scenario list screens: holds the listed scenario entries; its tiles select through it.
/// </summary>
public abstract class ScenarioUIManager : MonoBehaviour
{
    public List<ScenarioEntry> scenarioList = new List<ScenarioEntry>();

    public abstract void SelectScenario(ScenarioEntry scenarioEntryData);

    public abstract void ReloadScenarioList();
}
