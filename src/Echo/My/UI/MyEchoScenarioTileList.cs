/*
 * Shows a grid of scenario tiles, five per row, built from the dashboard manager's scenario list,
 * with placeholder tiles padding the grid. FillScenarioList clears the grid, takes real tiles from
 * a pool in list order, then applies the search filter (if one is active) and the dropdown sort.
 * Search and sort both reorder tiles by sibling index under the scroll view content. Real tiles
 * are pooled and reused. Placeholder tiles are instantiated and destroyed on every rebuild, and
 * all of them are tracked in one list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Networking;
using UnityEngine.Pool;
using UnityEngine.UI;

namespace Echo.My.UI
{
    public class MyEchoScenarioTileList : MonoBehaviour
    {
        [Header("Scenario Scrollview")]
        [SerializeField]
        private GameObject _scenarioTileObject;
        /// <summary>
        /// Placeholder prefab used to pad the grid up to _fullListCount slots and to fill out the
        /// last row.
        /// </summary>
        [SerializeField]
        private GameObject _emptyScenarioTileObject;
        /// <summary>
        /// Minimum number of slots shown. The default of 10 is two full rows of TILES_PER_ROW.
        /// </summary>
        [SerializeField]
        private int _fullListCount = 10;
        [SerializeField]
        private Texture2D _scenarioDefaultThumbnail;
        [SerializeField]
        private ScrollRect _scenarioScrollview;
        
        [Header("Sorting")]
        [SerializeField]
        private TMP_InputField _searchInputField;
        [SerializeField]
        private TMP_Dropdown _sortDropdown;
        
        [Header("Search")]
        [SerializeField] 
        private int _maxSearchResults = 10;
        
        [Header("Manager")]
        [SerializeField]
        private MyEchoDashboardUIManager _dashboardManager;

        /// <summary>
        /// The dropdown's integer value is cast straight to this enum, so option order must match:
        /// 0 date, 1 model, 2 title.
        /// </summary>
        private enum DropDownSortOption
        {
            DATE_UPDATED,
            MODEL,
            TITLE
        }
        
        /// <summary>
        /// Pooled real tiles, in the order they were taken from the pool. Search and sort read this
        /// list but never reorder it.
        /// </summary>
        private readonly List<GameObject> _scenarioTileObjectsList = new();
        /// <summary>
        /// Placeholder tiles. These are never pooled; every rebuild destroys them.
        /// </summary>
        private readonly List<GameObject> _emptyScenarioTileObjectsList = new();

        private const int TILES_PER_ROW = 5;
        private float scenarioTileSize = 136f;

        /// <summary>
        /// Remembers a non-empty query so that a refill reapplies the filter before sorting.
        /// </summary>
        private bool _isSortedFromSearch;

        private IObjectPool<GameObject> _scenarioTilePool;

        /// <summary>
        /// Adopts whatever children the content already has as placeholders, so the first clear
        /// destroys them. Then it builds the pool: creation instantiates hidden tiles, Get shows
        /// them at the end, release calls ObjectPoolCallback.Disable, and evicted tiles are
        /// destroyed. Collection check is on, with capacity 10 and a maximum of 1000.
        /// </summary>
        private void Awake()
        {
            foreach (Transform child in _scenarioScrollview.content)
            {
                _emptyScenarioTileObjectsList.Add(child.gameObject);
            }

            _scenarioTilePool = new ObjectPool<GameObject>(CreateScenarioTileObject, GetScenarioTileObject, ObjectPoolCallback.Disable, Destroy, true, 10, 1000);
        }
        
        public void FillScenarioList()
        {
            ClearScenarioList();

            // Copies the manager's list, so tile creation works on a snapshot.
            List<AICharacterScenarioEntry> HardcodedEntries = new();

            foreach (var entry in _dashboardManager.scenarioList)
            {
                HardcodedEntries.Add(entry);
            }

            CreateScenarioTilesFromLoadedEntries(HardcodedEntries);
            
            if (_isSortedFromSearch)
            {
                SortAndEnableItemsFromSearchQuery(_searchInputField.text);
            }

            // Runs even after a search. It only re-places tiles that are still active, so the
            // search filter remains but the order becomes the dropdown's.
            SortAndEnableItemsFromDropdown(_sortDropdown.value);
        }
        
        public void SortAndEnableItemsFromSearchQuery(string query)
        {
            // An empty query clears the search state and rebuilds everything. FillScenarioList
            // then skips this method, because the flag is already false.
            if (string.IsNullOrEmpty(query))
            {
                _isSortedFromSearch = false;
                FillScenarioList();
                return;
            }

            GameObject[] searchResult =
                FuzzySearch.Search(_scenarioTileObjectsList, query, _maxSearchResults, 3, SearchType.AutoComplete);

            // Tiles missing from the result are hidden. Each matching tile gets its rank in the
            // result as its sibling index, which puts the best match first.
            for (int i = 0; i < _scenarioTileObjectsList.Count; ++i)
            {
                int searchIndex = Array.IndexOf(searchResult, _scenarioTileObjectsList[i]);
                bool active = searchIndex != -1;

                _scenarioTileObjectsList[i].gameObject.SetActive(active);

                if (active)
                {
                    _scenarioTileObjectsList[i].transform.SetSiblingIndex(searchIndex);
                }
            }

            // Only active results count toward placeholder padding. With 3 matches and
            // _fullListCount 10, seven placeholders follow.
            var activeEntries = searchResult.Where(go => go.activeSelf).Select(go => go.GetComponent<MyEchoScenarioListEntry>()).ToList();
            
            CreateLeftoverEmptyTilesFromSorting(activeEntries);
            
            _isSortedFromSearch = true;
        }

        public void SortAndEnableItemsFromDropdown(int value)
        {
            List<MyEchoScenarioListEntry> _scenarioEntries = _scenarioTileObjectsList.Select(go => go.GetComponent<MyEchoScenarioListEntry>()).ToList();

            DropDownSortOption option = (DropDownSortOption)value;
            
            switch (option)
            {
                case DropDownSortOption.TITLE:
                    // Compares GameObject names, which CreateScenarioTilesFromLoadedEntries sets
                    // to the scenario title.
                    _scenarioEntries.Sort((a, b) => a.name.CompareTo(b.name));
                    break;
                case DropDownSortOption.MODEL:
                    _scenarioEntries.Sort((a, b) => a.EntryData.modelName.CompareTo(b.EntryData.modelName));
                    break;
                case DropDownSortOption.DATE_UPDATED:
                    // Dates must match "dd-MM-yyyy HH:mm". The comparison is reversed, so the
                    // newest entry comes first.
                    _scenarioEntries.Sort((a,b) =>
                    {
                        try
                        {
                            var aDate = DateTime.ParseExact(a.EntryData.date, "dd-MM-yyyy HH:mm", null);
                            var bDate = DateTime.ParseExact(b.EntryData.date, "dd-MM-yyyy HH:mm", null);
                            return DateTime.Compare(bDate, aDate);
                        }
                        catch (FormatException e)
                        {
                            // Logs and rethrows, so one malformed date makes the whole sort throw.
                            Debug.LogError("Error parsing date string: " + e.Message);
                            throw;
                        }
                    });
                    break;
                default:
                    break;
            }
            
            // Hidden tiles (those filtered out by search) are left where they are. Only visible
            // tiles take indices 0 to n-1.
            GameObject[] scenarioEntries =
                _scenarioEntries.Select(r => r.gameObject).Where(go => go.activeSelf).ToArray();

            for (int i = 0; i < scenarioEntries.Length; ++i)
            {
                scenarioEntries[i].transform.SetSiblingIndex(i);
            }

            var activeEntries = scenarioEntries.Select(go => go.GetComponent<MyEchoScenarioListEntry>()).ToList();
            
            CreateLeftoverEmptyTilesFromSorting(activeEntries);
            
            // With 10 slots or fewer, the padding from the previous call already fills the grid.
            // Past that, the partial last row is padded.
            if (activeEntries.Count > _fullListCount)
            {
                CreateLeftoverEmptyTilesInLastRow(activeEntries);
            }
        }
        
        private void CreateScenarioTilesFromLoadedEntries(List<AICharacterScenarioEntry> entries)
        {
            foreach (AICharacterScenarioEntry entry in entries)
            {
                // Get activates the tile and moves it to the last sibling, so tiles appear in list
                // order.
                var scenarioTileObject = _scenarioTilePool.Get();
                scenarioTileObject.name = entry.data.scenarioContent.meta.title;
                // Writes the default into the shared entry itself, so later refills see a non-null
                // thumbnail.
                if (entry.thumbnail == null)
                {
                    entry.thumbnail = _scenarioDefaultThumbnail;
                }
                scenarioTileObject.GetComponent<MyEchoScenarioListEntry>().SetEntryData(entry);
                _scenarioTileObjectsList.Add(scenarioTileObject);
            }
            CreateLeftOverEmptyTilesFromLoadedEntries(entries);
        }
        
        private void CreateLeftOverEmptyTilesFromLoadedEntries(List<AICharacterScenarioEntry> entries)
        {
            // This count is negative when there are more entries than slots, and then the loop
            // adds nothing.
            int num = _fullListCount - entries.Count;

            for (int i = 0; i < num; ++i)
            {
                GameObject scenarioEmptyTileObject =
                    Instantiate(_emptyScenarioTileObject, _scenarioScrollview.content);

                _emptyScenarioTileObjectsList.Add(scenarioEmptyTileObject);

                scenarioEmptyTileObject.GetComponent<EmptyScenarioTile>().SetStyleFromListIndex(entries.Count, i);
            }

            if (entries.Count <= _fullListCount) return;
            
            // This is a modulo that is never negative. With 10 slots and 13 entries, num is -3: -3
            // % 5 is -3, plus 5 is 2, and 2 % 5 is 2. Two placeholders make 15 tiles, which is
            // three full rows.
            int remainder = (num % TILES_PER_ROW + TILES_PER_ROW) % TILES_PER_ROW;
            
            for (int i = 0; i < remainder; ++i)
            {
                GameObject emptyTile = Instantiate(_emptyScenarioTileObject, _scenarioScrollview.content);

                _emptyScenarioTileObjectsList.Add(emptyTile);

                emptyTile.GetComponent<EmptyScenarioTile>().SetStyleFromListIndex(entries.Count, i);
            }
        }
        
        /// <summary>
        /// Throws away every placeholder, including last-row fillers, before padding for the new
        /// visible count. A caller needing last-row filling must add it afterward.
        /// </summary>
        private void CreateLeftoverEmptyTilesFromSorting(List<MyEchoScenarioListEntry> entries)
        {
            // Iterates backward so RemoveAt does not shift indices that are still to be visited.
            for (int i = _emptyScenarioTileObjectsList.Count - 1; i >= 0; --i)
            {
                Destroy(_emptyScenarioTileObjectsList[i].gameObject);
                _emptyScenarioTileObjectsList.RemoveAt(i);
            }

            int num = _fullListCount - entries.Count;

            for (int i = 0; i < num; ++i)
            {
                GameObject scenarioEmptyTileObject = Instantiate(_emptyScenarioTileObject, _scenarioScrollview.content);
                _emptyScenarioTileObjectsList.Add(scenarioEmptyTileObject);
                scenarioEmptyTileObject.GetComponent<EmptyScenarioTile>().SetStyleFromListIndex(entries.Count, i);
            }
        }

        private void CreateLeftoverEmptyTilesInLastRow(List<MyEchoScenarioListEntry> entries)
        {
            // Same non-negative modulo as in CreateLeftOverEmptyTilesFromLoadedEntries. For 12
            // visible tiles it gives 3, so the third row ends at 15.
            int num = (((_fullListCount - entries.Count) % TILES_PER_ROW) + TILES_PER_ROW) % TILES_PER_ROW;
            
            for (int i = 0; i < num; ++i)
            {
                GameObject scenarioEmptyTileObject = Instantiate(_emptyScenarioTileObject, _scenarioScrollview.content);
                _emptyScenarioTileObjectsList.Add(scenarioEmptyTileObject);
                scenarioEmptyTileObject.GetComponent<EmptyScenarioTile>().SetStyleFromListIndex(entries.Count, i);
            }
        }
        
        private void ClearScenarioList()
        {
            foreach (var tile in _scenarioTileObjectsList)
            {
                // Released tiles go back to the pool rather than being destroyed, so later
                // FillScenarioList calls reuse them.
                _scenarioTilePool.Release(tile);
            }
            _scenarioTileObjectsList.Clear();

            for (int i = _emptyScenarioTileObjectsList.Count - 1; i >= 0; --i)
            {
                Destroy(_emptyScenarioTileObjectsList[i].gameObject);
                _emptyScenarioTileObjectsList.RemoveAt(i);
            }
        }
        
        /// <summary>
        /// Fills every slot with a placeholder. The first one shows the loading style, and the rest
        /// are styled as if the list were full.
        /// </summary>
        public void SetLoadingStyle()
        {
            ClearScenarioList();
            
            for (int i = 0; i < _fullListCount; ++i)
            {
                GameObject scenarioEmptyTileObject = Instantiate(_emptyScenarioTileObject, _scenarioScrollview.content);

                EmptyScenarioTile tile = scenarioEmptyTileObject.GetComponent<EmptyScenarioTile>();
                
                if (i == 0)
                {
                    tile.SetLoadingStyle();
                }
                else
                {
                    tile.SetStyleFromListIndex(_fullListCount, i);
                }

                _emptyScenarioTileObjectsList.Add(scenarioEmptyTileObject);
            }
        }

        private GameObject CreateScenarioTileObject()
        {
            var scenarioTileObject = Instantiate(_scenarioTileObject, _scenarioScrollview.content);
            
            // Starts hidden. The Get callback activates the tile and positions it.
            scenarioTileObject.SetActive(false);

            return scenarioTileObject;
        }
        
        
        private void GetScenarioTileObject (GameObject instance)
        {
            instance.SetActive(true);
            
            // childCount still includes placeholders that Destroy has not yet removed this frame,
            // so the computed last index counts those as well.
            int lastSiblingIndex = _scenarioScrollview.content.childCount - 1;

            instance.transform.SetSiblingIndex(lastSiblingIndex);
        }
    }
}
