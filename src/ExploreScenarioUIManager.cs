/*
 * Turns the loaded scenarios into ScenarioEntry items in the inherited scenarioList and hands them
 * to the tile list for display and date sorting. ReloadScenarioList downloads scenarios for the
 * current user, then downloads any AI assistants those scenarios need but lack. Every outcome,
 * success or failure, ends in the same completion step, which rebuilds the entries, redraws the
 * list and clears the loading feedback. Selecting an entry shows its details and marks it as the
 * selected scenario.
 */
using System.Linq;
using Echo;
using Echo.Scenario;
using UnityEngine;

public class ExploreScenarioUIManager : ScenarioUIManager
{
    [Header("Components")]
    public ExploreScenarioTileList scenarioTileList = null;
    public ExploreScenarioInfoHolder scenarioInfoHolder = null;
    [SerializeField] private ExploreScenarioLoadUI _scenarioLoading = null;
    [SerializeField] private ExploreMenuManager _exploreMenuManager = null;

    [Header("Refresh Settings")]
    [SerializeField] private Echo.UI.ButtonFeedback _refreshButtonFeedback = null;

    void ShowScenarioList()
    {
        scenarioTileList.gameObject.SetActive(true);
        scenarioTileList.FillScenarioList();
        // Sorting must follow filling, because it reorders the tiles that FillScenarioList has
        // just created.
        scenarioTileList.SortScenarioListByDate();
        scenarioInfoHolder.gameObject.SetActive(false);
    }

    public override void SelectScenario(ScenarioEntry scenarioEntryData)
    {
        scenarioInfoHolder.gameObject.SetActive(true);
        scenarioInfoHolder.SetInfo(scenarioEntryData);
        _scenarioLoading.gameObject.SetActive(true);
        // Turns on the start control for the chosen entry; the completion step of a reload passes
        // false to turn it off.
        _scenarioLoading.EnableScenarioStart(true);
        EchoExplore.scenario.SetSelectedScenario(scenarioEntryData.data);
    }
    
    public override void ReloadScenarioList()
    {
        var user = EchoExplore.authentication.currentUser;
        var downloadOptions = ScenarioDownloadOptions.ForUser(user);
        
        EchoExplore.scenario.DownloadScenarios(user, downloadOptions, result =>
        {
            // A failed download still runs the completion step, so the list is rebuilt from
            // whatever scenarios were already loaded and the busy state is cleared.
            if (!result.success)
            {
                Debug.LogError("Failed to download scenarios: " + result.error);
                OnCompleteScenarioCheck();
                return;
            } 
            
            var loadedScenarios = EchoExplore.scenario.GetLoadedScenarios();
            var missingAssistants = EchoExplore.ai.DetectMissingAIAssistantsForScenarios(loadedScenarios);
            
            // Assistant download failures are only logged; the list is shown either way.
            if (missingAssistants.Length > 0)
            {
                Debug.Log($"Detected {missingAssistants.Length} missing AI assistants. Downloading...");
                EchoExplore.ai.DownloadAssistantsAsync(missingAssistants, result =>
                {
                    if (!result.success)
                    {
                        Debug.LogError("Failed to download missing assistants: " + result.error);
                    }
                    else
                    {
                        Debug.Log($"Successfully downloaded {result.data.Length} missing assistants. Adding to loaded assistants.");
                        EchoExplore.ai.AddLoadedAssistants(result.data);
                    }
                
                    OnCompleteScenarioCheck();
                });
            }
            else
            {
                OnCompleteScenarioCheck();
            }
        });
        
        // The placeholders and refresh feedback shown here are replaced when
        // OnCompleteScenarioCheck runs.
        scenarioTileList.SetLoadingStyle();
        _refreshButtonFeedback.Enable(true);
        
        void OnCompleteScenarioCheck()
        {
            LoadModelAndScenarioThumbnails();
            ShowScenarioList();
            _scenarioLoading.EnableScenarioStart(false);
            _refreshButtonFeedback.Enable(false);
        }
    }

    public void UpdateScenarioList()
    {
        LoadModelAndScenarioThumbnails();
        ShowScenarioList();
    }

    void LoadModelAndScenarioThumbnails()
    {
        // With no loaded scenarios the list stays empty, and the tile list shows only
        // placeholders.
        scenarioList.Clear();

        bool useScenarios = EchoExplore.scenario.HasLoadedScenarios;
        if (useScenarios)
            LoadThumbnailsForScenarioEntries();
    }

    void LoadThumbnailsForScenarioEntries()
    {
        var scenarios = EchoExplore.scenario.GetLoadedScenarios();
        var models = EchoExplore.models.GetLoadedModels();

        ScenarioEntry[] ScenarioEntryList = new ScenarioEntry[scenarios.Length];
        for (int i = 0; i < scenarios.Length; i++)
        {
            // Each scenario is expected to have its model among the loaded models, because the
            // result's modelContent supplies the title and the thumbnail name.
            var modelData = GetModelInfoForScenario(scenarios[i]);
            var thumbnail = EchoExplore.images.GetTexture(modelData.modelContent.imageFileName);
            
            ScenarioEntryList[i] = new ScenarioEntry
            {
                data = scenarios[i],
                modelName = modelData.modelContent.title,
                thumbnail = thumbnail,
            };
        }
        // Entries are built in a separate array and swapped in at the end, one entry per loaded
        // scenario in the same order.
        scenarioList.Clear();
        scenarioList.AddRange(ScenarioEntryList);
        
        ModelData GetModelInfoForScenario(ScenarioData info) 
        {
            // Returns the first loaded model whose identifier matches, or null when none does.
            return models.FirstOrDefault(item => info.modelIdentifier == item.modelIdentifier);
        }
    }
}
