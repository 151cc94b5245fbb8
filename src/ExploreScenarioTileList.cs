/*
 * Keeps a scroll list of scenario tiles that always shows at least a fixed number of slots,
 * padding with placeholder tiles when there are fewer scenarios. Real tiles come from an object
 * pool and go back to it on clear, while placeholders are instantiated and destroyed on each
 * rebuild. FillScenarioList rebuilds from the manager's scenarioList, while sorting by date and
 * searching only reorder or hide the tiles that already exist. Each rebuild ends by resizing all
 * tiles so the slot count fits the viewport height, and the two lists record which children of the
 * scroll content are pooled tiles and which are placeholders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Echo;
using OpenUtility.Data;
using UnityEngine;
using UnityEngine.Pool;
using UnityEngine.UI;

public class ExploreScenarioTileList : MonoBehaviour
{
    [Header("Scenario Scrollview")]
    [SerializeField] private GameObject scenarioTileObject = null;
    [SerializeField] private GameObject emptyScenarioTileObject = null;
    [SerializeField] private Texture2D scenarioDefaultThumbnail = null;
    [SerializeField] private ScrollRect scenarioScrollview = null;
    /// <summary>
    /// Also the number of slots the viewport height is divided into, and the count that
    /// placeholders pad the list up to.
    /// </summary>
    [SerializeField] private int fullListCount = 6; // Defines the max display size of the list (for aesthetics)
    
    [Header("Scenario Manager")]
    [SerializeField] private ExploreScenarioUIManager scenarioUIManager = null;
    
    [Header("Search")]
    [SerializeField] private int _maxSearchResults = 10;

    /// <summary>
    /// Active pooled tiles in display order; ClearScenarioList releases each of them back to the
    /// pool.
    /// </summary>
    private readonly List<ScenarioTile> scenarioTileObjectsList = new List<ScenarioTile>();
    /// <summary>
    /// Placeholder tiles; anything in this list is destroyed, not pooled, on the next rebuild.
    /// </summary>
    private readonly List<GameObject> emptyScenarioTileObjectsList = new List<GameObject>();
    private IObjectPool<GameObject> _scenarioTilePool;
    private float scenarioTileSize = 136f;

    private void Awake()
    {
        // Children already under the content at startup are treated as placeholders, so the first
        // rebuild destroys them.
        foreach (Transform child in scenarioScrollview.content)
        {
            emptyScenarioTileObjectsList.Add(child.gameObject);
        }
        // Get runs GetScenarioTileObject, and Destroy runs when a released object would push the
        // pool past 1000; collection checks are on, so releasing the same tile twice throws.
        _scenarioTilePool = new ObjectPool<GameObject>(CreateScenarioTileObject, GetScenarioTileObject, ObjectPoolCallback.Disable, Destroy, true, 10, 1000);
    }

    public void SortAndEnableTilesFromSearchQuery(string query)
    {
        // An empty query drops the search state by rebuilding the full list, which also restores
        // order and visibility.
        if (string.IsNullOrEmpty(query))
        {
            FillScenarioList();
            return;
        }
        
        // Results are ranked and at most _maxSearchResults long; a tile's position in this array
        // becomes its sibling index.
        var searchedTiles = FuzzySearch.Search(scenarioTileObjectsList, query, _maxSearchResults);
        
        for (int i = 0; i < scenarioTileObjectsList.Count; i++)
        {
            // Tiles absent from the results get -1 and are hidden; for example, a tile ranked
            // second gets index 1 and is moved to sibling position 1.
            var index = Array.IndexOf(searchedTiles, scenarioTileObjectsList[i]);
            var on = index != -1;
             
            scenarioTileObjectsList[i].gameObject.SetActive(on);
            if (on)
            {
                scenarioTileObjectsList[i].transform.SetSiblingIndex(index);
            }
        }
        
        var filteredTiles = searchedTiles.Where(go => go.gameObject.activeSelf).ToList();
        
        // Pads with placeholders up to fullListCount; with 6 slots and 2 matches, 4 placeholders
        // are created after the matches.
        CreateLeftoverEmptyTilesFromSorting(filteredTiles);
        CalculateScenarioTileSize();
    }

    public void FillScenarioList()
    {
        ClearScenarioList();
        
        // In any mode other than VR every entry is kept; in VR, entries whose model is 2D are
        // skipped.
        var allowed2DScenarios = EchoExplore.CurrentExploreMode != ExploreMode.VR;
        var filteredEntries = new List<ScenarioEntry>();
        
        foreach (var entry in scenarioUIManager.scenarioList)
        {
            if (!allowed2DScenarios)
            {
                // Relies on the entry's model being loaded, since Is2D is called on the result.
                var modelData = EchoExplore.models.GetLoadedModelByIdentifier(entry.data.modelIdentifier);
                var supports2D = modelData.Is2D();
                    
                if (supports2D) continue;
            }
                
            filteredEntries.Add(entry);
        }
        
        CreateScenarioTiles(filteredEntries);
    }
    
    private void CreateScenarioTiles(List<ScenarioEntry> entries)
    {
        foreach (var entry in entries)
        {
            //Create ScenarioTile object and assigning info
            var scenarioTile = _scenarioTilePool.Get();
            // Get has just activated the pooled object and moved it to the last sibling, so tiles
            // appear in the order of the entries.
            scenarioTile.name = entry.data.scenarioContent.meta.title;
            // add generic scenario image is none has been assigned
            if (entry.thumbnail == null)
                entry.thumbnail = scenarioDefaultThumbnail;
            // The default thumbnail above is written into the entry object itself, so it also
            // stays in the manager's list.
            var tile = scenarioTile.GetComponent<ScenarioTile>();
            tile.SetTileData(entry);
            scenarioTileObjectsList.Add(tile);
        }
        
        // fill the rest with empty tiles
        for (int i = 0; i < fullListCount - entries.Count; i++)
        {
            // The loop runs zero times when entries.Count is at or above fullListCount, so a long
            // list gets no placeholders; new placeholders are appended after the real tiles.
            var emptyTile = Instantiate(emptyScenarioTileObject, scenarioScrollview.content);
            emptyTile.GetComponent<EmptyScenarioTile>().SetStyleFromListIndex(entries.Count, i);
            emptyScenarioTileObjectsList.Add(emptyTile);
        }
        
        CalculateScenarioTileSize();
    }

    private void CreateLeftoverEmptyTilesFromSorting(List<ScenarioTile> entries)
    {
        // Old placeholders are removed first because a search changes how many are needed;
        // iterating backwards keeps RemoveAt from shifting entries not yet visited.
        for (int i = emptyScenarioTileObjectsList.Count - 1; i >= 0; i--)
        {
            Destroy(emptyScenarioTileObjectsList[i].gameObject);
            emptyScenarioTileObjectsList.RemoveAt(i);
        }
        
        // fill the rest with empty tiles
        for (int i = 0; i < fullListCount - entries.Count; i++)
        {
            var emptyTile = Instantiate(emptyScenarioTileObject, scenarioScrollview.content);
            emptyTile.GetComponent<EmptyScenarioTile>().SetStyleFromListIndex(entries.Count, i);
            emptyScenarioTileObjectsList.Add(emptyTile);
        }
    }

    private void ClearScenarioList()
    {
        // clear actual scenario tiles 
        foreach (ScenarioTile scenarioTile in scenarioTileObjectsList)
        {
            // Released tiles stay in the pool for the next Get instead of being destroyed.
            _scenarioTilePool.Release(scenarioTile.gameObject);
        }
        
        scenarioTileObjectsList.Clear();
        
        // clear empty tiles 
        for (int i = emptyScenarioTileObjectsList.Count - 1; i >= 0; i--)
        {
            // Unity defers Destroy to the end of the frame, but the list entry is removed at once
            // so the next rebuild doesn't touch it.
            Destroy(emptyScenarioTileObjectsList[i].gameObject);
            emptyScenarioTileObjectsList.RemoveAt(i);
        }
    }
    
    public void SortScenarioListByDate()
    {
        // Compares rhs against lhs, so later timestamps sort first and the newest is at the top;
        // dates are day-month-year with 24-hour time, parsed with the current culture.
        scenarioTileObjectsList.Sort(delegate(ScenarioTile lhs, ScenarioTile rhs) {
            try
            {
                DateTime lhsDate = DateTime.ParseExact(lhs.EntryData.data.lastUpdated, "dd-MM-yyyy HH:mm", null);
                
                return DateTime.Compare(DateTime.ParseExact(rhs.EntryData.data.lastUpdated, "dd-MM-yyyy HH:mm", null), lhsDate);
            }
            catch (FormatException e) 
            { 
                // The exception is rethrown after logging, so one bad timestamp aborts the whole
                // sort, and List.Sort surfaces it as an InvalidOperationException.
                Debug.LogError("Error parsing date string: " + e.Message);
                throw; 
            } 
        });

        for (int i = 0; i < scenarioTileObjectsList.Count; i++)
        {
            // Moving the sorted tiles to positions 0..n-1 leaves the placeholders after them;
            // hidden tiles are reordered as well.
            scenarioTileObjectsList[i].transform.SetSiblingIndex(i);
        }
    }

    public void SetLoadingStyle()
    {
        ClearScenarioList();
        
        // Shows a full set of placeholders with only the first in loading style;
        // ReloadScenarioList calls this while downloads run.
        for (int i = 0; i < fullListCount; i++)
        {
            var emptyTile = Instantiate(emptyScenarioTileObject, scenarioScrollview.content);
            var script = emptyTile.GetComponent<EmptyScenarioTile>();
            if (i == 0)
                script.SetLoadingStyle();
            else
                script.SetStyleFromListIndex(fullListCount, i);
            emptyScenarioTileObjectsList.Add(emptyTile);
        }
        
        CalculateScenarioTileSize();
    }

    private void CalculateScenarioTileSize()
    {
        float height = scenarioScrollview.GetComponent<RectTransform>().rect.height;
        // Spacing sits only between slots, hence fullListCount - 1 gaps.
        float spacing = scenarioScrollview.content.GetComponent<VerticalLayoutGroup>().spacing * (fullListCount - 1); 

        // For example, a height of 900, spacing of 12 and 6 slots give (900 - 60) / 6 = 140 per
        // tile, so six tiles fill the viewport whatever the real count.
        scenarioTileSize = (height - spacing) / fullListCount;
        
        foreach (ScenarioTile scenarioTile in scenarioTileObjectsList)
        {
            scenarioTile.SetTileSize(scenarioTileSize);
        }

        foreach (GameObject emptyScenarioTile in emptyScenarioTileObjectsList)
        {
            emptyScenarioTile.GetComponent<EmptyScenarioTile>().SetTileSize(scenarioTileSize);
        }
    }

    private void OnRectTransformDimensionsChange()
    {
        Debug.Log("Screensize changed, adjusting tiles");
        // Unity sends this when the rect resizes, which keeps tile sizes tied to the viewport.
        CalculateScenarioTileSize();
    }

    GameObject CreateScenarioTileObject()
    {
        // Pool factory: the tile is created under the content and stays inactive until Get
        // activates it.
        var instance = Instantiate(scenarioTileObject, scenarioScrollview.content);
        instance.SetActive(false);

        return instance;
    }

    void GetScenarioTileObject(GameObject instance)
    {
        instance.SetActive(true);
        int childCount = (scenarioScrollview.content).childCount;
        // Moves the reused tile to the end of the content, after any placeholders present at that
        // moment, including ones whose Destroy is still pending.
        instance.transform.SetSiblingIndex(childCount - 1);
    }
}
