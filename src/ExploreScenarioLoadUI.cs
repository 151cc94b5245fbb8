using UnityEngine;
using UnityEngine.UI;

public class ExploreScenarioLoadUI : MonoBehaviour
{
    [Header("Components")]
    [SerializeField] private Button _startScenarioButton = null;

    public void EnableScenarioStart(bool enable)
    {
        _startScenarioButton.interactable = enable;
    }
}
