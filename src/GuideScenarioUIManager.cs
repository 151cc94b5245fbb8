using UnityEngine;

public class GuideScenarioUIManager : MonoBehaviour
{
    public bool hasSelectedScenario;
}
