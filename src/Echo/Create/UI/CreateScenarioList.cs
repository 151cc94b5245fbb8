/*
 * Builds and maintains two parallel views of scenario entries, a vertical list and a four-column
 * grid, from the concept, template or live lists held by the ScenarioBrowserManager. Real entries
 * come from two Unity object pools, and placeholder tiles are instantiated and destroyed to pad
 * each view up to a fixed count. A type change clears both views, refills them from a shallow copy
 * of the chosen list and pads them. Search and dropdown sorting then act only on the view recorded
 * in the current view type, reordering sibling indices and hiding entries that have no search
 * match. The search flag and view type are shared state that decide which sort is reapplied
 * whenever data or view changes.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Echo.Shared;
using UnityEngine;
using UnityEngine.Pool;
using UnityEngine.UI;

namespace Echo.Create.UI
{
    /// <summary>
    /// Handles filling the list with our made scenarios
    /// </summary>
    public class CreateScenarioList : MonoBehaviour
    {
        #region INSPECTOR_FIELDS

        /// <summary>
        /// The list view shows fullListCount rows at once; its entry height is computed from the
        /// scrollview height so that exactly that many rows fit.
        /// </summary>
        [Header("List View")]
        [SerializeField] private GameObject scenarioList;
        [SerializeField] private GameObject scenarioListEntryObject;
        [SerializeField] private GameObject emptyScenarioListEntryObject;
        [SerializeField] private ScrollRect scenarioListScrollview;
        /// <summary>
        /// Number of rows that fill the list view; placeholders pad the list up to this count and
        /// the row height is divided by it.
        /// </summary>
        [SerializeField] private int fullListCount = 12;
        
        [Header("Grid View")]
        [SerializeField] private GameObject scenarioGrid;
        [SerializeField] private GameObject scenarioGridEntryObject;
        [SerializeField] private GameObject emptyScenarioGridEntryObject;
        [SerializeField] private ScrollRect scenarioGridScrollview;
        /// <summary>
        /// Tiles that fill the grid; when there are more entries than this, the last row is padded
        /// using TILES_PER_ROW.
        /// </summary>
        [SerializeField] private int fullGridCount = 12; //Should always be a multiple of 4

        [Header("Searchbar")]
        [SerializeField] private SearchBar _searchBar;

        [Header("Add scenario")]
        [SerializeField] private Button _addScenarioButton;
        
        [Header("Scenario Manager")]
        [SerializeField] private ScenarioBrowserManager scenarioBrowserManager;

        #endregion

        
        /// <summary>
        /// Set on each type filter and reused by FillScenarioListByCurrentType and by new list
        /// entries, so it must be set before entries are created.
        /// </summary>
        private ScenarioListFilterType currentScenarioListfilterType;
        /// <summary>
        /// Decides which entry list the sorting and search methods touch; the other view is left in
        /// its old order until this changes.
        /// </summary>
        private ScenarioBrowserViewType _currentScenarioBrowserViewType;
        
        /// <summary>
        /// Live pooled list entries in their current display order; sorting this list and then
        /// applying sibling indices is how the list view is reordered.
        /// </summary>
        private readonly List<ScenarioBrowserListEntry> scenarioListEntryObjectsList = new List<ScenarioBrowserListEntry>();
        /// <summary>
        /// Placeholder rows after the real entries; index 0 is the one given the disabled-template
        /// style.
        /// </summary>
        private readonly List<EmptyScenarioListEntry> emptyScenarioListEntryObjectsList = new List<EmptyScenarioListEntry>();
        /// <summary>
        /// Starts at 64 but is replaced by CalculateScenarioListEntryHeight before it is applied to
        /// any entry.
        /// </summary>
        private float scenarioListEntryHeight = 64f;
        
        private readonly List<ScenarioBrowserGridEntry> scenarioGridEntryObjectsList = new List<ScenarioBrowserGridEntry>();
        private readonly List<EmptyScenarioGridEntry> emptyScenarioGridEntryObjectsList = new List<EmptyScenarioGridEntry>();
        private float scenarioGridEntryHeight = 324f;

        /// <summary>
        /// Pools keep entry objects parked, inactive, under the scroll content between fills, so a
        /// type change reuses them rather than instantiating again.
        /// </summary>
        private IObjectPool<ScenarioBrowserListEntry> _scenarioListEntryPool;
        private IObjectPool<ScenarioBrowserGridEntry> _scenarioGridEntryPool;
        
        /// <summary>
        /// Grid column count, used by the mod arithmetic that pads the last grid row.
        /// </summary>
        private const int TILES_PER_ROW = 4;
        
        [Header("Settings")]
        [SerializeField] private float _autoScrollSpeed = 1f;
        /// <summary>
        /// Upper bound handed to the fuzzy search; entries beyond this many matches are hidden.
        /// </summary>
        [SerializeField] private int _maxSearchResults = 10;

        /// <summary>
        /// True while a non-empty search query is applied; it makes a view change reapply the query
        /// and makes a refill clear the search box.
        /// </summary>
        private bool _isSortedFromSearch;

        /// <summary>
        /// Placeholders already present under each scroll content at startup are adopted, so the
        /// first clear destroys them just like ones made at runtime.
        /// </summary>
        private void Awake()
        {
            foreach (Transform entryTransform in scenarioListScrollview.content)
            {
                emptyScenarioListEntryObjectsList.Add(entryTransform.gameObject.GetComponent<EmptyScenarioListEntry>());
            }
            
            foreach (Transform entryTransform in scenarioGridScrollview.content)
            {
                emptyScenarioGridEntryObjectsList.Add(entryTransform.gameObject.GetComponent<EmptyScenarioGridEntry>());
            }

            // Pool arguments: create, on-get, on-release and on-destroy callbacks, then collection
            // checking on (releasing the same entry twice throws), a default capacity of 10 and at
            // most 1000 parked items before extras are passed to Destroy.
            _scenarioListEntryPool =
                new ObjectPool<ScenarioBrowserListEntry>(CreateScenarioListEntry,
                                                         GetScenarioListEntry,
                                                         DeleteScenarioListEntry,
                                                         Destroy,
                                                         true,
                                                         10,
                                                         1000);
            
            _scenarioGridEntryPool =
                new ObjectPool<ScenarioBrowserGridEntry>(CreateScenarioGridEntry,
                                                         GetScenarioGridEntry,
                                                         DeleteScenarioGridEntry,
                                                         Destroy,
                                                         true,
                                                         10,
                                                         1000);
        }

        /// <summary>
        /// Only the list view entries are searched, so an identifier whose entry is missing from
        /// the current list logs an error and leaves the selection unchanged.
        /// </summary>
        public void SelectListEntryUsingIdentifier(string scenarioIdentifier)
        {
            // Linear search returning the first entry whose scenario identifier matches, or null
            // if none does.
            ScenarioBrowserListEntry FindListEntry()
            {
                foreach (var entry in scenarioListEntryObjectsList)
                {
                    if (entry.scenarioEntryData.data.scenarioIdentifier == scenarioIdentifier)
                    {
                        return entry;
                    }
                }

                return null;
            }
            
            var entryToSelect = FindListEntry();

            if (entryToSelect == null)
            {
                Debug.LogError($"Could not find scenario list entry with identifier: {scenarioIdentifier}.");
                return;
            }
            
            // Turning the toggle on goes through the shared ToggleGroup, which switches the
            // previously selected toggle off.
            entryToSelect.scenarioEntryToggle.isOn = true;
            // Scrolling runs as a coroutine one frame later, so any pending sibling reordering is
            // done before the target position is read.
            StartCoroutine(ScrollToEntryRoutine(entryToSelect));
        }
        
        /// <summary>
        /// Entry point for the view dropdown; the int is cast straight to the view enum, so
        /// dropdown option order must match the enum order.
        /// </summary>
        public void OnBrowserViewTypeChanged(int value)
        {
            _currentScenarioBrowserViewType = (ScenarioBrowserViewType)value;
            
            // Sort items again by the last input text
            if (_isSortedFromSearch)
            {
                // Because each sort only touches the current view's list, switching views
                // reapplies the search first and then the dropdown sort to the newly shown view.
                SortItemsFromSearchQuery(_searchBar.searchInputField.text);
            }
            
            // Runs after the search so the dropdown order is the final sibling order.
            SortItemsFromDropdown(_searchBar.sortingDropdown.value);
            
            // Shows the disabled-template message on the first placeholder when the types dropdown
            // reads 1 and the current user has an individual account.
            if (_searchBar.typesDropdown.value == 1 && EchoCreate.authentication.currentUser.IsIndividualAccount())
            {
                DisplayDisabledTemplateMessageForIndividualAccounts();
            }
        }
        
        /// <summary>
        /// Called once the manager has loaded data; rebuilds both views for the remembered type and
        /// reapplies the dropdown sort.
        /// </summary>
        public void FillScenarioListByCurrentType()
        {
            Debug.Log("Filling scenario list");
            // FilterScenarioListByType clears the search flag through ResetSearchInputIfPossible,
            // so after this call the flag is false.
            FilterScenarioListByType((int)currentScenarioListfilterType);
            
            // Sort items after the ScenarioBrowserManager sends the loaded data to this class
            if (_isSortedFromSearch)
            {
                SortItemsFromSearchQuery(_searchBar.searchInputField.text);
            }
            
            SortItemsFromDropdown(_searchBar.sortingDropdown.value);
        }

        /// <summary>
        /// Setting the dropdown value can raise its change event, which is how the filter itself
        /// would then run.
        /// </summary>
        public void SetScenarioListTypeFilter(ScenarioListFilterType type)
        {
            _searchBar.typesDropdown.value = (int)type;
        }

        /// <summary>
        /// Full rebuild for one filter type: clear the manager's selection, release and destroy
        /// what is shown, then refill both views from the chosen list.
        /// </summary>
        public void FilterScenarioListByType(int typeIndex)
        {
            currentScenarioListfilterType = (ScenarioListFilterType)typeIndex;
            
            // The selection is reset before the entries are released, so no released entry stays
            // referenced as the selected one.
            scenarioBrowserManager.ResetSelectedScenarioEntry();
            scenarioBrowserManager.ResetSelectedScenarioDisplay();
            scenarioBrowserManager.scenarioInfo.ToggleButtonsByListFilterType(currentScenarioListfilterType);
            
            // Clearing first returns every entry to its pool, so the create calls below reuse
            // those same objects.
            ClearScenarioList();
            ClearScenarioGrid();

            // A type outside the three cases leaves this empty, which gives views made only of
            // placeholders.
            var scenarioEntries = new List<ScenarioEntry>();
            var scenarioListFilterType = (ScenarioListFilterType)typeIndex;
            switch (scenarioListFilterType)
            {
                case ScenarioListFilterType.CONCEPT:
                    scenarioEntries = scenarioBrowserManager.conceptScenarioEntryList;
                    break;
                case ScenarioListFilterType.TEMPLATES:
                     scenarioEntries = scenarioBrowserManager.templateScenarioEntryList;
                    break;
                case ScenarioListFilterType.LIVE:
                     scenarioEntries = scenarioBrowserManager.liveScenarioEntryList;
                    break;
            }

            // Both views are built from this one shallow copy of the manager's list.
            var scenarioEntriesCopy = new List<ScenarioEntry>(scenarioEntries);
            CreateScenarioListEntries(scenarioEntriesCopy);
            CreateScenarioGridEntries(scenarioEntriesCopy);
            // Clears any typed query, since the newly built entries do not carry the old search
            // visibility.
            ResetSearchInputIfPossible();
            
            if (scenarioListFilterType == ScenarioListFilterType.TEMPLATES && EchoCreate.authentication.currentUser.IsIndividualAccount())
            {
                DisplayDisabledTemplateMessageForIndividualAccounts();
            }
        }

        /// <summary>
        /// Sorts the items in the scenario list or grid based on the provided search query, prioritizing better matches
        /// to the top of the list.
        /// </summary>
        /// <param name="query">The search query to filter and sort the items.</param>
        public void SortItemsFromSearchQuery(string query)
        {
            // An empty query undoes the search by rebuilding the current type; that rebuild leaves
            // the flag false, so it does not call back into this method.
            if (string.IsNullOrEmpty(query))
            {
                _isSortedFromSearch = false;
                FillScenarioListByCurrentType();
                return;
            }
            
            // Both lists come from Unity collection pools and go back when the using blocks end,
            // so neither may be kept beyond this scope.
            using (GetScenarioBrowserEntriesForCurrentView(out List<ScenarioBrowserEntryBase> list))
            using (CollectionPool<List<GameObject>, GameObject>.Get(out List<GameObject> gameObjectList))
            {
                // Setting capacity first avoids regrowth while copying one GameObject per entry.
                gameObjectList.Capacity = list.Count;
                gameObjectList.AddRange(list.Select(e => e.gameObject));
                
                // Use the fuzzy search utility to get the best matches for the search query
                var results = FuzzySearch.Search(gameObjectList, query, _maxSearchResults, 3, SearchType.AutoComplete);

                // Sort the items based on the search results
                for (int i = 0; i < list.Count; i++)
                {
                    // The position in the results array becomes the sibling index; for example
                    // with results [B, A] and entries A, B, C, B goes to index 0, A to index 1 and
                    // C is deactivated.
                    int index = System.Array.IndexOf(results, list[i].gameObject);
                    bool isActive = index != -1;
                
                    list[i].gameObject.SetActive(isActive);

                    if (isActive)
                    {
                        list[i].transform.SetSiblingIndex(index);
                    }
                }

                // Rebuilt from the results so the matched entries are in match order; only active
                // ones are kept, and their count sets how many placeholders follow.
                var entries = results
                              .Where(go => go.activeSelf)
                              .Select(go => go.GetComponent<ScenarioBrowserEntryBase>())
                              .ToList();
                
                CreateLeftoverEmptyTilesFromSorting(entries);
                
                _isSortedFromSearch = true;
            }
        }
        
        /// <summary>
        /// Sorts entries based on the chosen sorting method.
        /// </summary>
        public void SortItemsFromDropdown(int value)
        {
            // The dropdown value is cast directly; NONE keeps the current order and values with no
            // case do nothing.
            ScenarioListSortMode selected = (ScenarioListSortMode)value;
            
            switch (selected)
            {
                case ScenarioListSortMode.NONE:
                    return;
                case ScenarioListSortMode.DATE:
                    SortScenarioListByDate();
                    break;
                case ScenarioListSortMode.TITLE:
                    SortScenarioListByTitle();
                    break;
                case ScenarioListSortMode.MODEL:
                    SortScenarioListByModel();
                    break;
                case ScenarioListSortMode.TYPE:
                    SortScenarioBrowserByType();
                    break;
            }
        }

        /// <summary>
        /// Title sort uses string.CompareTo, which compares by the current culture; both branches
        /// then push the new order to the sibling indices.
        /// </summary>
        private void SortScenarioListByTitle()
        {
            switch (_currentScenarioBrowserViewType)
            {
                case ScenarioBrowserViewType.LIST:
                    scenarioListEntryObjectsList.Sort((a, b) => a.scenarioEntryData.data.scenarioContent.meta.title.CompareTo(b.scenarioEntryData.data.scenarioContent.meta.title));
                    SortScenarioBrowserSiblingIndexBasedOnListEntryList();
                    break;
                case ScenarioBrowserViewType.GRID:
                    scenarioGridEntryObjectsList.Sort((a, b) => a.scenarioEntryData.data.scenarioContent.meta.title.CompareTo(b.scenarioEntryData.data.scenarioContent.meta.title));
                    SortScenarioBrowserSiblingIndexBasedOnGridEntryList();
                    break;
            }
        }

        /// <summary>
        /// Model name is the primary key; equal model names fall back to title order.
        /// </summary>
        private void SortScenarioListByModel()
        {
            switch (_currentScenarioBrowserViewType)
            {
                case ScenarioBrowserViewType.LIST:
                    scenarioListEntryObjectsList.Sort((a, b) =>
                    {
                        int comparison = a.scenarioEntryData.modelName.CompareTo(b.scenarioEntryData.modelName);
                        if (comparison == 0)
                        {
                            // model names are equal, compare by title
                            return a.scenarioEntryData.data.scenarioContent.meta.title.CompareTo(b.scenarioEntryData.data.scenarioContent.meta.title);
                        }
                        
                        return comparison;
                    });
                    SortScenarioBrowserSiblingIndexBasedOnListEntryList();
                    break;
                case ScenarioBrowserViewType.GRID:
                    scenarioGridEntryObjectsList.Sort((a, b) =>
                    {
                        int comparison = a.scenarioEntryData.modelName.CompareTo(b.scenarioEntryData.modelName);
                        if (comparison == 0)
                        {
                            // model names are equal, compare by title
                            return a.scenarioEntryData.data.scenarioContent.meta.title.CompareTo(b.scenarioEntryData.data.scenarioContent.meta.title);
                        }
                        
                        return comparison;
                    });
                    SortScenarioBrowserSiblingIndexBasedOnGridEntryList();
                    break;
            }
        }

        /// <summary>
        /// Dates are parsed with the pattern dd-MM-yyyy HH:mm and the current culture, and compared
        /// right against left, so the most recent entry comes first.
        /// </summary>
        private void SortScenarioListByDate()
        {
            switch (_currentScenarioBrowserViewType)
            {
                case ScenarioBrowserViewType.LIST:
                    scenarioListEntryObjectsList.Sort((lhs, rhs) =>
                    {
                        try
                        {
                            var lhsDate = System.DateTime.ParseExact(lhs.scenarioEntryData.date, "dd-MM-yyyy HH:mm", null);
                            var rhsDate = System.DateTime.ParseExact(rhs.scenarioEntryData.date, "dd-MM-yyyy HH:mm", null);
                            return System.DateTime.Compare(rhsDate, lhsDate);
                        }
                        catch (System.FormatException e)
                        {
                            Debug.LogError("Error parsing date string: " + e.Message);
                            throw;
                        }
                    });
                    SortScenarioBrowserSiblingIndexBasedOnListEntryList();
                    break;
                case ScenarioBrowserViewType.GRID:
                    scenarioGridEntryObjectsList.Sort((lhs, rhs) =>
                    {
                        try
                        {
                            var lhsDate = System.DateTime.ParseExact(lhs.scenarioEntryData.date, "dd-MM-yyyy HH:mm", null);
                            var rhsDate = System.DateTime.ParseExact(rhs.scenarioEntryData.date, "dd-MM-yyyy HH:mm", null);
                            return System.DateTime.Compare(rhsDate, lhsDate);
                        }
                        catch (System.FormatException e)
                        {
                            Debug.LogError("Error parsing date string: " + e.Message);
                            throw;
                        }
                    });
                    SortScenarioBrowserSiblingIndexBasedOnGridEntryList();
                    break;
            }
        }

        /// <summary>
        /// Orders by the IsConversational flag; false sorts before true, so entries with the flag
        /// false come first.
        /// </summary>
        private void SortScenarioBrowserByType()
        {
            switch (_currentScenarioBrowserViewType)
            {
                case ScenarioBrowserViewType.LIST:
                    scenarioListEntryObjectsList.Sort((lhs, rhs) => lhs.IsConversational.CompareTo(rhs.IsConversational));
                    SortScenarioBrowserSiblingIndexBasedOnListEntryList();
                    break;
                case ScenarioBrowserViewType.GRID:
                    scenarioGridEntryObjectsList.Sort((lhs, rhs) => lhs.IsConversational.CompareTo(rhs.IsConversational));
                    SortScenarioBrowserSiblingIndexBasedOnGridEntryList();
                    break;
            }
        }

        /// <summary>
        /// After a search, the current view's placeholders are rebuilt to pad the matches; the grid
        /// also pads its last row when the matches overflow a full grid.
        /// </summary>
        private void CreateLeftoverEmptyTilesFromSorting(List<ScenarioBrowserEntryBase> entries)
        {
            switch (_currentScenarioBrowserViewType)
            {
                case ScenarioBrowserViewType.LIST:
                    CreateLeftoverEmptyTilesFromSortingList(entries);
                    break;
                case ScenarioBrowserViewType.GRID:
                    CreateLeftoverEmptyTilesFromSortingGrid(entries);
                    
                    // Create an end row footer if there are more items than the full grid count
                    if (entries.Count > fullGridCount)
                    {
                        CreateLeftoverEmptyTilesInLastRow(scenarioGridEntryObjectsList);
                    }
                    break;
            }
        }

        /// <summary>
        /// Every list placeholder is destroyed and recreated, so their styles match the number of
        /// visible matches.
        /// </summary>
        private void CreateLeftoverEmptyTilesFromSortingList(List<ScenarioBrowserEntryBase> entries)
        {
            // Delete all empty tiles
            for (int i = emptyScenarioListEntryObjectsList.Count - 1; i >= 0; i--)
            {
                Destroy(emptyScenarioListEntryObjectsList[i].gameObject);
                emptyScenarioListEntryObjectsList.RemoveAt(i);
            }

            // Negative when the matches already exceed fullListCount; the loop then adds nothing.
            int tileMissingForFullList = fullListCount - entries.Count;
                
            for (int i = 0; i < tileMissingForFullList; i++)
            {
                var emptyEntryTransform = Instantiate(emptyScenarioListEntryObject, scenarioListScrollview.content);
                var currentEmptyList = emptyEntryTransform.GetComponent<EmptyScenarioListEntry>();
                
                emptyScenarioListEntryObjectsList.Add(currentEmptyList);
                        
                currentEmptyList.SetStyleFromListIndex(entries.Count, i, false);
            }
        }

        /// <summary>
        /// Same rebuild for the grid, padding the matches up to fullGridCount tiles.
        /// </summary>
        private void CreateLeftoverEmptyTilesFromSortingGrid(List<ScenarioBrowserEntryBase> entries)
        {
            // Delete all empty tiles
            for (int i = emptyScenarioGridEntryObjectsList.Count - 1; i >= 0; i--)
            {
                Destroy(emptyScenarioGridEntryObjectsList[i].gameObject);
                emptyScenarioGridEntryObjectsList.RemoveAt(i);
            }

            int tileMissingForFullList = fullGridCount - entries.Count;
                
            for (int i = 0; i < tileMissingForFullList; i++)
            {
                var emptyEntryTransform = Instantiate(emptyScenarioGridEntryObject, scenarioGridScrollview.content);
                var currentEmptyGrid = emptyEntryTransform.GetComponent<EmptyScenarioGridEntry>();

                emptyScenarioGridEntryObjectsList.Add(currentEmptyGrid);

                currentEmptyGrid.SetStyleFromListIndex(entries.Count, i);
            }
        }

        /// <summary>
        /// Pool Get moves each entry to the end of the content and activates it, so entries appear
        /// in the order of the input before date sorting.
        /// </summary>
        private void CreateScenarioListEntries(List<ScenarioEntry> entries)
        {
            foreach (var entryData in entries)
            {
                var listEntry = _scenarioListEntryPool.Get();
                
                // The toggle is switched off before the group is set, so a recycled entry does not
                // carry an old selection into the group.
                listEntry.scenarioEntryToggle.isOn = false;
                // All entries share the ToggleGroup on this object, so at most one scenario is
                // selected across the list.
                listEntry.scenarioEntryToggle.group = GetComponent<ToggleGroup>();
                listEntry.SetScenarioEntryData(entryData);
                listEntry.SetScenarioEntryType(currentScenarioListfilterType);
                
                scenarioListEntryObjectsList.Add(listEntry);
            }
            
            // Placeholders come after the real entries; date sort and height calculation then need
            // both to exist.
            CreateEmptyScenarioListEntries(entries.Count);
            // Newest first is the default order after each fill, applied to whichever view is
            // current.
            SortScenarioListByDate();
            CalculateScenarioListEntryHeight();
        }

        /// <summary>
        /// Creates empty space at the end of the list to fill it if there's enough space.
        /// </summary>
        /// <param name="scenarioListEntryCount">How many children are currently in the list</param>
        private void CreateEmptyScenarioListEntries(int scenarioListEntryCount)
        {
            // With fullListCount 12 and 5 entries this makes 7 placeholders, styled with indices 0
            // to 6; with 12 or more entries none are made.
            for (int i = 0; i < fullListCount - scenarioListEntryCount; i++)
            {
                var emptyEntryTransform = Instantiate(emptyScenarioListEntryObject, scenarioListScrollview.content);
                var currentEmptyList = emptyEntryTransform.GetComponent<EmptyScenarioListEntry>();
                
                currentEmptyList.SetStyleFromListIndex(scenarioListEntryCount, i, false);
                            
                emptyScenarioListEntryObjectsList.Add(currentEmptyList);
            }
        }

        /// <summary>
        /// Unlike list entries, grid entries only receive their toggle group and data here; toggle
        /// state and entry type are not set.
        /// </summary>
        private void CreateScenarioGridEntries(List<ScenarioEntry> entries)
        {
            foreach (var entryData in entries)
            {
                var gridEntry = _scenarioGridEntryPool.Get();

                gridEntry.scenarioEntryToggle.group = GetComponent<ToggleGroup>();
                gridEntry.SetScenarioEntryData(entryData);
                
                scenarioGridEntryObjectsList.Add(gridEntry);
            }
            
            CreateLeftOverEmptyTilesFromLoadedEntries(entries);
        }

        /// <summary>
        /// Writes indices 0 to n-1 to the real entries in list order, which leaves placeholders and
        /// parked pool objects after them.
        /// </summary>
        private void SortScenarioBrowserSiblingIndexBasedOnListEntryList()
        {
            for (int i = 0; i < scenarioListEntryObjectsList.Count; i++)
            {
                scenarioListEntryObjectsList[i].transform.SetSiblingIndex(i);
            }
        }

        private void SortScenarioBrowserSiblingIndexBasedOnGridEntryList()
        {
            for (int i = 0; i < scenarioGridEntryObjectsList.Count; i++)
            {
                scenarioGridEntryObjectsList[i].transform.SetSiblingIndex(i);
            }
        }

        /// <summary>
        /// Clears the scenario list that's showing in the scenario selection area
        /// </summary>
        public void ClearScenarioList()
        {
            foreach (var listEntry in scenarioListEntryObjectsList)
            {
                _scenarioListEntryPool.Release(listEntry);
            }
            
            scenarioListEntryObjectsList.Clear();
            
            // Iterating backwards lets RemoveAt drop the last item without shifting the ones still
            // to visit.
            for (int i = emptyScenarioListEntryObjectsList.Count - 1; i >= 0; i--)
            {
                Destroy(emptyScenarioListEntryObjectsList[i].gameObject);
                emptyScenarioListEntryObjectsList.RemoveAt(i);
            }
        }

        /// <summary>
        /// Clears the scenario grid that's showing in the scenario selection area
        /// </summary>
        public void ClearScenarioGrid()
        {
            foreach (var gridEntry in scenarioGridEntryObjectsList)
            {
                _scenarioGridEntryPool.Release(gridEntry);
            }
            
            scenarioGridEntryObjectsList.Clear();

            for (int i = emptyScenarioGridEntryObjectsList.Count - 1; i >= 0; i--)
            {
                Destroy(emptyScenarioGridEntryObjectsList[i].gameObject);
                emptyScenarioGridEntryObjectsList.RemoveAt(i);
            }
        }

        /// <summary>
        /// Fills the scenario list and grid with loading entries
        /// </summary>
        public void FillScenarioListAndGrid()
        {
            ClearScenarioList();
            
            for (int i = 0; i < fullListCount; i++)
            {
                var emptyEntryTransform = Instantiate(emptyScenarioListEntryObject, scenarioListScrollview.content);
                var currentEmptyList = emptyEntryTransform.GetComponent<EmptyScenarioListEntry>();

                //Set some style if the entry is the first entry
                if (i == 0)
                {
                    currentEmptyList.SetLoadingStyle();
                }
                else
                {
                    // The remaining rows are styled as if the list held fullListCount entries,
                    // using their own index.
                    currentEmptyList.SetStyleFromListIndex(fullListCount, i, false);
                }
                
                emptyScenarioListEntryObjectsList.Add(currentEmptyList);
            }
            
            // Rows are sized now because no real entries exist to trigger the normal height pass.
            CalculateScenarioListEntryHeight();
            
            ClearScenarioGrid();
            for (int i = 0; i < fullGridCount; i++)
            {
                var emptyEntryTransform = Instantiate(emptyScenarioGridEntryObject, scenarioGridScrollview.content);
                var currentEmptyGrid = emptyEntryTransform.GetComponent<EmptyScenarioGridEntry>();

                if (i == 0)
                {
                    currentEmptyGrid.SetLoadingStyle();
                }
                else
                {
                    currentEmptyGrid.SetStyleFromListIndex(fullListCount, i);
                }
                
                emptyScenarioGridEntryObjectsList.Add(currentEmptyGrid);
            }
        }

        /// <summary>
        /// Creates a new scenario list entry for the pool.
        /// </summary>
        /// <returns>The newly created scenario list entry.</returns>
        private ScenarioBrowserListEntry CreateScenarioListEntry()
        {
            var entryInstance = Instantiate(scenarioListEntryObject, scenarioListScrollview.content);
            
            // Some scripts within the prefab are awake happening, which we don't want to happen until the object is active,
            // so we deactivate it by default and activate it again when we use it
            entryInstance.SetActive(false);
            // The pool holds the component, while activation and parenting act on its GameObject.
            return entryInstance.GetComponent<ScenarioBrowserListEntry>();
        }

        /// <summary>
        /// Creates a new scenario grid entry for the pool.
        /// </summary>
        /// <returns>The newly created scenario grid entry.</returns>
        private ScenarioBrowserGridEntry CreateScenarioGridEntry()
        {
            var entryInstance = Instantiate(scenarioGridEntryObject, scenarioGridScrollview.content);
            
            // Some scripts within the prefab are awake happening, which we don't want to happen until the object is active,
            // so we deactivate it by default and activate it again when we use it
            entryInstance.SetActive(false);
            return entryInstance.GetComponent<ScenarioBrowserGridEntry>();
        }

        /// <summary>
        /// Retrieves a scenario list entry from the pool and initializes it with the given parameters.
        /// </summary>
        /// <param name="scenarioListEntry">The scenario list entry to be retrieved from the pool.</param>
        private void GetScenarioListEntry(ScenarioBrowserListEntry scenarioListEntry)
        {
            // Set the entry at the bottom of the scenario list
            int index = scenarioListScrollview.content.childCount - 1;
            scenarioListEntry.transform.SetSiblingIndex(index);
            scenarioListEntry.gameObject.SetActive(true);
        }

        /// <summary>
        /// Retrieves a scenario grid entry from the pool and initializes it with the given parameters.
        /// </summary>
        /// <param name="scenarioGridEntry">The scenario grid entry to be retrieved from the pool.</param>
        private void GetScenarioGridEntry(ScenarioBrowserGridEntry scenarioGridEntry)
        {
            // Set the entry at the bottom of the scenario grid
            int index = scenarioGridScrollview.content.childCount - 1;
            scenarioGridEntry.transform.SetSiblingIndex(index);
            scenarioGridEntry.gameObject.SetActive(true);
        }

        /// <summary>
        /// Deletes a scenario list entry from the pool.
        /// </summary>
        /// <param name="scenarioListEntry">The scenario list entry to be deleted.</param>
        private void DeleteScenarioListEntry(ScenarioBrowserListEntry scenarioListEntry)
        {
            scenarioListEntry.Clear();
            
            // Move to the bottom of the scenario list
            int index = scenarioListScrollview.content.childCount - 1;
            scenarioListEntry.transform.SetSiblingIndex(index);
            
            scenarioListEntry.gameObject.SetActive(false);
        }
        
        /// <summary>
        /// Deletes a scenario grid entry from the pool.
        /// </summary>
        /// <param name="scenarioGridEntry">The scenario grid entry to be deleted.</param>
        private void DeleteScenarioGridEntry(ScenarioBrowserGridEntry scenarioGridEntry)
        {
            scenarioGridEntry.Clear();
            
            // Move to the bottom of the scenario grid
            int index = scenarioGridScrollview.content.childCount - 1;
            scenarioGridEntry.transform.SetSiblingIndex(index);
            
            scenarioGridEntry.gameObject.SetActive(false);
        }
        
        /// <summary>
        /// Returns a pooled copy of the current view's entries; the caller must dispose the
        /// returned handle, and an unknown view type gives an empty list with a warning.
        /// </summary>
        private PooledObject<List<ScenarioBrowserEntryBase>> GetScenarioBrowserEntriesForCurrentView(out List<ScenarioBrowserEntryBase> list)
        {
            var pooledList = CollectionPool<List<ScenarioBrowserEntryBase>, ScenarioBrowserEntryBase>.Get(out list);

            switch (_currentScenarioBrowserViewType)
            {
                case ScenarioBrowserViewType.LIST:
                    list.AddRange(scenarioListEntryObjectsList);
                    break;
                case ScenarioBrowserViewType.GRID:
                    list.AddRange(scenarioGridEntryObjectsList);
                    break;
                default:
                    Debug.LogWarning($"Current scenario browser view type {_currentScenarioBrowserViewType} does not have an implemented entry list.");
                    break;
            }
            
            return pooledList;
        }

        /// <summary>
        /// Calculates the height of the list by getting the size of the scenario list scrollview minus spacing
        /// </summary>
        private void CalculateScenarioListEntryHeight()
        {
            //Since the ScenarioListScrollview always should have a fixed height, we use this to calculate the height of the list entry
            float scenarioListScrollviewHeight = scenarioListScrollview.GetComponent<RectTransform>().rect.height;
            // Expects a VerticalLayoutGroup on the list content, since its spacing is part of the
            // sum.
            var verticalLayoutGroup = scenarioListScrollview.content.GetComponent<VerticalLayoutGroup>();
            
            //We don't want to have space at the end of the list
            float spacing = verticalLayoutGroup.spacing * (fullListCount - 1);
            
            //Calculates how high the entry should be to fit the max amount of entries in the list completely
            scenarioListEntryHeight = (scenarioListScrollviewHeight - spacing) / fullListCount;
            
            // Real entries and placeholders are given the same height so all rows stay uniform.
            foreach (var entry in scenarioListEntryObjectsList)
            {
                entry.SetScenarioEntryHeight(scenarioListEntryHeight);
            }
            
            foreach (var entry in emptyScenarioListEntryObjectsList)
            {
                entry.SetEntryHeight(scenarioListEntryHeight);
            }
        }

        /// <summary>
        /// Clears the search box and flag only if a search is applied; otherwise it leaves the
        /// input untouched.
        /// </summary>
        private void ResetSearchInputIfPossible()
        {
            if (!_isSortedFromSearch)
            {
                return;
            }
            
            // The text is set without raising the field's change event, so clearing it here does
            // not rerun the search.
            _searchBar.searchInputField.SetTextWithoutNotify(string.Empty);
            _searchBar.ClearButtonVisibility(string.Empty);
            
            _isSortedFromSearch = false;
        }
        
        /// <summary>
        /// Example with fullGridCount 12: 5 entries give 7 padding tiles; 17 entries give -5, so no
        /// padding, and mod(-5, 4) is 3, adding 3 tiles to make 20, five full rows.
        /// </summary>
        private void CreateLeftOverEmptyTilesFromLoadedEntries(List<ScenarioEntry> entries)
        {
            int tilesMissingToBeFull = fullGridCount - entries.Count;
            
            for (int i = 0; i < tilesMissingToBeFull; i++)
            {
                var emptyEntryTransform = Instantiate(emptyScenarioGridEntryObject, scenarioGridScrollview.content);
                var currentEmptyGrid = emptyEntryTransform.GetComponent<EmptyScenarioGridEntry>();

                emptyScenarioGridEntryObjectsList.Add(currentEmptyGrid);

                currentEmptyGrid.SetStyleFromListIndex(entries.Count, i);
            }

            // Create an end row footer if there are more items than the full grid count
            if (entries.Count > fullGridCount)
            {
                // The local mod keeps the result in 0 to n-1 for negative input, which the plain %
                // operator does not.
                int tilesMissingToFillLastRow = mod(tilesMissingToBeFull, TILES_PER_ROW);
                for (int i = 0; i < tilesMissingToFillLastRow; i++)
                {
                    var emptyEntryTransform = Instantiate(emptyScenarioGridEntryObject, scenarioGridScrollview.content);
                    var currentEmptyGrid = emptyEntryTransform.GetComponent<EmptyScenarioGridEntry>();

                    emptyScenarioGridEntryObjectsList.Add(currentEmptyGrid);

                    currentEmptyGrid.SetStyleFromListIndex(entries.Count, i);
                }
            }

            // The return ends the method before the local function declared after it.
            return;
            
            int mod(int k, int n) => ((k %= n) < 0) ? k+n : k;
        }

        /// <summary>
        /// Pads the last grid row from the count of the list passed in; for 17 entries and a full
        /// grid of 12, mod(12 - 17, 4) is 3 extra tiles.
        /// </summary>
        private void CreateLeftoverEmptyTilesInLastRow(List<ScenarioBrowserGridEntry> entries)
        {
            int tilesMissingForTheLastRow = mod(fullGridCount - entries.Count, TILES_PER_ROW);
            for (int i = 0; i < tilesMissingForTheLastRow; i++)
            {
                var emptyEntryTransform = Instantiate(emptyScenarioGridEntryObject, scenarioGridScrollview.content);
                var currentEmptyGrid = emptyEntryTransform.GetComponent<EmptyScenarioGridEntry>();

                emptyScenarioGridEntryObjectsList.Add(currentEmptyGrid);

                currentEmptyGrid.SetStyleFromListIndex(entries.Count, i);
            }
            
            
            int mod(int k, int n) => ((k %= n) < 0) ? k+n : k;
        }

        /// <summary>
        /// Yielding null waits one frame before the scroll target's position is read.
        /// </summary>
        private IEnumerator ScrollToEntryRoutine(ScenarioBrowserListEntry entry)
        {
            // Make sure all entries are sorted before we scroll to the selected entry
            yield return null;
            
            var entryTransform = entry.GetComponent<RectTransform>();
            // Scrolling is delegated to the shared utility at the configured speed, and this
            // routine ends when that one does.
            yield return ScrollViewUtility.ScrollTowardsTransformRoutine(scenarioListScrollview,
                                                                         entryTransform,
                                                                         _autoScrollSpeed,
                                                                         null);
        }

        /// <summary>
        /// Styles the first placeholder of the current view, so at least one placeholder must exist
        /// in that view when this is called.
        /// </summary>
        private void DisplayDisabledTemplateMessageForIndividualAccounts()
        {
            switch (_currentScenarioBrowserViewType)
            {
                case ScenarioBrowserViewType.LIST:
                    emptyScenarioListEntryObjectsList[0].SetTemplateDisabledStyleForIndividualAccounts();
                    break;
                case ScenarioBrowserViewType.GRID:
                    emptyScenarioGridEntryObjectsList[0].SetTemplateDisabledStyleForIndividualAccounts();
                    break;
            }
        }
        
        // Recalculate heights if the UI was resized (likely)
        // ReSharper disable once UnusedMember.Local
        private void OnRectTransformDimensionsChange()
        {
            CalculateScenarioListEntryHeight();
        }

        /// <summary>
        /// Int overload for UI events; the value is cast directly to the view enum.
        /// </summary>
        public void SetScenarioViewToType(int type)
        {
            SetScenarioViewToType((ScenarioBrowserViewType)type);
        }

        /// <summary>
        /// Only shows one view container and hides the other; the view type used for sorting is set
        /// separately in OnBrowserViewTypeChanged.
        /// </summary>
        public void SetScenarioViewToType(ScenarioBrowserViewType type)
        {
            switch (type)
            {
                case ScenarioBrowserViewType.LIST:
                    scenarioList.SetActive(true);
                    scenarioGrid.SetActive(false);
                    break;
                case ScenarioBrowserViewType.GRID:
                    scenarioList.SetActive(false);
                    scenarioGrid.SetActive(true);
                    break;
            }
        }
    }
}
