/*
 * Shows the details of one scenario entry on a summary page and switches between that page and an
 * interactables page. SetInfo stores the entry for other components to read through ScenarioInfo,
 * and the two tab methods swap which page is active.
 */
using Echo;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Localization;

public class GuideScenarioInfoHolder : MonoBehaviour
{
    /// <summary>
    /// Set only through SetInfo; the load UI reads it to check whether the scenario is
    /// conversational.
    /// </summary>
    public ScenarioEntry ScenarioInfo { get; private set; }
    
    [Header("Buttons")]
    public Button backButton;

    [Header("Pages")]
    [SerializeField] private GameObject _scenarioSummaryPage = null;
    [SerializeField] private GameObject _scenarioInteractablesPage = null;
    
    [Header("Tabs")]
    [SerializeField] private Toggle _scenarioSummaryToggle = null;
    [SerializeField] private Toggle _scenarioInteractablesToggle = null;
    
    [Header("Summary Elements")]
    [SerializeField] private TMP_Text _scenarioSummaryTitle = null;
    [SerializeField] private Toggle _scenarioSummaryPlayerCounter = null;
    [SerializeField] private TMP_Text _scenarioSummaryModelTitle = null;
    
    [Header("Model Elements")]
    [SerializeField] private RawImage _scenarioModelThumbnail = null;

    [Header("Description Elements")]
    [SerializeField] private TMP_Text _scenarioDescription = null;
    [SerializeField] private LocalizedString _scenarioNoDescription = null;

    private void OnEnable()
    {
        // Each time the panel opens it starts on the summary tab.
        _scenarioSummaryToggle.isOn = true;
    }
    
    public void SetInfo(ScenarioEntry scenarioEntry)
    {
        ScenarioInfo = scenarioEntry;

        var scenarioContent = ScenarioInfo.data.scenarioContent;

        _scenarioSummaryTitle.text = scenarioContent.meta.title;
        _scenarioSummaryModelTitle.text = ScenarioInfo.modelName;
        // The toggle is on for any scenario with two or more players.
        _scenarioSummaryPlayerCounter.isOn = scenarioContent.players > 1;
        
        _scenarioDescription.text = scenarioContent.meta.description;

        // An empty description is replaced by the localized fallback text; this check does not
        // catch a null description.
        if (scenarioContent.meta.description == "")
        {
            _scenarioDescription.SetLocalizedString(_scenarioNoDescription);
        }

        _scenarioModelThumbnail.texture = scenarioEntry.thumbnail;
    }

    public void ShowScenarioSummary(bool enabled)
    {
        // A false argument does nothing, so only a true call changes which page is active.
        if (!enabled)
            return;
        
        _scenarioSummaryPage.SetActive(true);
        _scenarioInteractablesPage.SetActive(false);
    }
    
    public void ShowScenarioInteractables(bool enabled)
    {
        if (!enabled)
            return;
        
        _scenarioSummaryPage.SetActive(false);
        _scenarioInteractablesPage.SetActive(true);
    }
}
