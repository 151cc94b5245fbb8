using Echo;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Localization;

public class ExploreScenarioInfoHolder : MonoBehaviour
{
    [Header("Summary Elements")]
    [SerializeField] private TMP_Text _scenarioSummaryTitle = null;
    [SerializeField] private TMP_Text _scenarioSummaryModelTitle = null;

    [Header("Model Elements")]
    [SerializeField] private RawImage _scenarioModelThumbnail = null;

    [Header("Description Elements")]
    [SerializeField] private TMP_Text _scenarioDescription = null;
    [SerializeField] private LocalizedString _scenarioNoDescription = null;

    public void SetInfo(ScenarioEntry scenarioEntry)
    {
        var scenarioContent = scenarioEntry.data.scenarioContent;

        _scenarioSummaryTitle.text = scenarioContent.meta.title;
        _scenarioSummaryModelTitle.text = scenarioEntry.modelName;

        _scenarioDescription.text = scenarioContent.meta.description;

        if (scenarioContent.meta.description == "")
        {
            _scenarioDescription.SetLocalizedString(_scenarioNoDescription);
        }

        _scenarioModelThumbnail.texture = scenarioEntry.thumbnail;
    }
}
