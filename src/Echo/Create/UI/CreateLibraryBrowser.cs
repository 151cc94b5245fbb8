/*
 * Builds and filters a scrollable library list on two levels: first a list of interactable groups,
 * then the create-data entries of the group the user picks. Both levels take tiles from two object
 * pools created in Awake. Each list is padded with empty tiles so at least _fullListCount rows
 * show, and these empty tiles are destroyed and recreated on every rebuild. ClearBrowser runs
 * before each rebuild so pooled tiles go back to their pool. _selectedGroup records which level is
 * showing and steers search, back navigation and the image search toggle. Group entries come from
 * CreateLibraryUIManager for the selected scenario, with a Scenario Tools entry always placed
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Echo.Scenario;
using OpenUtility.Data;
using TMPro;
using UnityEngine;
using UnityEngine.Pool;
using UnityEngine.UI;

namespace Echo.Create.UI
{
    public class CreateLibraryBrowser : MonoBehaviour
    {
        [Header("Settings")] 
        [SerializeField] private int _fullListCount = 9; // should be the same amount of max entries visible in the browser at once
        [SerializeField] private float _autoScrollTime = 0.25f; // used when selecting a tile in the browser to focus on it
        
        [Header("Search")]
        [SerializeField] private int _maxSearchResults = 10;

        [Header("Browser Prefabs")] 
        [SerializeField] private GameObject _interactableGroupListEntryPrefab;
        [SerializeField] private GameObject _libraryListEntryPrefab;
        [SerializeField] private GameObject _emptyLibraryListEntryPrefab;

        [Header("Browser Components")] 
        [SerializeField] private GameObject _navigationSection;
        [SerializeField] private TMP_Text _selectedInteractableGroupTitle;
        [SerializeField] private ScrollRect _scrollView;
        [SerializeField] private GameObject _optionsSection;
        [SerializeField] private GameObject _searchBar;
        [SerializeField] private Toggle _imageSearchToggle;

        [Header("Manager references")] 
        [SerializeField] private CreateLibraryUIManager _libraryUIManager;
        [SerializeField] private ScenarioEditorUIManager _scenarioEditorUIManager;
        [SerializeField] private ImageSearch _imageSearch;

        /// <summary>
        /// Pooled group tiles currently taken from _interactableGroupEntryObjectPool, in the order
        /// they were taken; ClearBrowser releases each of them.
        /// </summary>
        private readonly List<GameObject> _interactableGroupEntryObjects = new List<GameObject>();
        /// <summary>
        /// Pooled library tiles for the open group; search hides and reorders these rather than
        /// rebuilding them.
        /// </summary>
        private readonly List<GameObject> _libraryEntryObjects = new List<GameObject>();
        /// <summary>
        /// Filler tiles are not pooled: they are instantiated and destroyed each time the list is
        /// rebuilt or a search changes the result count.
        /// </summary>
        private readonly List<GameObject> _emptyListEntryObjects = new List<GameObject>();
        /// <summary>
        /// Data for the open group's tiles, refilled by the loaders below before
        /// CreateLibraryObjectsFromDataEntries turns it into tiles.
        /// </summary>
        public readonly List<CreateDataEntry> createDataEntries = new List<CreateDataEntry>();
        /// <summary>
        /// Groups offered at the top level for the selected scenario; NavigateToGroup looks ids up
        /// here, so this must be filled first.
        /// </summary>
        private readonly List<InteractableGroupEntry> _displayedGroupEntries = new List<InteractableGroupEntry>();

        private IObjectPool<GameObject> _libraryEntryObjectPool;
        private IObjectPool<GameObject> _interactableGroupEntryObjectPool;
        /// <summary>
        /// Starting value only; CalculateScenarioTileSize overwrites it from the scroll view's
        /// height.
        /// </summary>
        private float _listEntryHeight = 70f;
        /// <summary>
        /// Null while the group list is shown, otherwise the open group; this decides whether
        /// searches filter groups or library entries.
        /// </summary>
        private InteractableGroup? _selectedGroup;
        
        private void Awake()
        {
            // Pool arguments: collection check on, so releasing an object that is already in the
            // pool throws; default capacity 10, at most 1000 kept. Destroy runs on objects the
            // pool discards.
            _libraryEntryObjectPool = new ObjectPool<GameObject>(CreateNewLibraryEntryObject,
                ObjectPoolCallback.Enable, ReleaseEntryObject, Destroy, true, 10, 1000);
            // Group tiles use their own get callback, which moves each one to the end of the
            // content, so tiles appear in the order they are taken.
            _interactableGroupEntryObjectPool = new ObjectPool<GameObject>(CreateNewInteractableGroupEntryObject,
                GetNewInteractableGroupEntryObject, ReleaseEntryObject, Destroy, true, 10, 1000);
        }

        private void OnEnable()
        {
            _imageSearchToggle.onValueChanged.AddListener(OnImageSearchToggled);
        }

        private void OnDisable()
        {
            // Removing the listener pairs with OnEnable so re-enabling never adds it twice; the
            // search bar stays hidden until NavigateToGroup shows it again.
            _imageSearchToggle.onValueChanged.RemoveListener(OnImageSearchToggled);
            _searchBar.SetActive(false);
        }

        public void SortAndEnableItemsFromSearchQuery(string query)
        {
            // An empty query undoes filtering by rebuilding the current level: reopening the
            // selected group restores all its tiles, otherwise the group list is rebuilt.
            if (string.IsNullOrEmpty(query))
            {
                if (_selectedGroup != null)
                {
                    NavigateToGroup(_selectedGroup.Value.id);
                }
                else
                {
                    InitializeInteractableGroupEntries();
                }

                return;
            }

            // A non-empty query filters the tiles of whichever level is on screen without
            // rebuilding them.
            if (_selectedGroup != null)
            {
                SortAndEnableItemsFromSearchQueryForLibraryEntries(query);
            }
            else
            {
                SortAndEnableItemsFromSearchQueryForInteractableGroups(query);
            }
        }

        public void InitializeInteractableGroupEntries()
        {
            // Release the old tiles first so the pools can hand them back out for the new list.
            ClearBrowser();
            RefreshDisplayedGroupEntries();
            CreateInteractableGroupObjects(_displayedGroupEntries);
            ResetScrollPosition();
            _navigationSection.SetActive(false);
            _optionsSection.SetActive(false);
            // Image search applies only inside a group, so it is disabled here;
            // InitializeInteractableLibraryEntries enables it per group.
            _imageSearchToggle.interactable = false;
            // Clearing the selection sends later searches and the empty-query path back to the
            // group list.
            _selectedGroup = null;
            _searchBar.SetActive(false);
        }

        public void ScrollTowardsInteractableLibraryEntry(InteractableCreateDataEntry createDataEntry)
        {
            // Matches by reference: the object cast makes == compare identity, so only the exact
            // entry instance passed in is found.
            DraggableLibraryListEntry FindListEntry()
            {
                foreach (var tile in _libraryEntryObjects
                             .Select(go => go.GetComponent<DraggableLibraryListEntry>()).ToArray())
                {
                    if ((object)tile.EntryData == createDataEntry)
                    {
                        return tile;
                    }
                }

                return null;
            }
            
            var e = FindListEntry();
            e.Selected = true;
            // Forces layout so the tile's localPosition reflects its current place in the list
            // before it is read.
            Canvas.ForceUpdateCanvases();
            var viewportPos = _scrollView.viewport.localPosition;
            var tilePos = e.transform.localPosition;
            // Keeps x and moves the content so the tile lines up with the viewport; e.g. viewport
            // y 0 and tile y -140 give a content y of 140.
            Vector2 newPos = new Vector2(_scrollView.content.localPosition.x, -(viewportPos.y + tilePos.y));

            // Tweens over _autoScrollTime seconds instead of jumping.
            LeanTween.moveLocal(_scrollView.content.gameObject, newPos, _autoScrollTime);
        }

        private void InitializeInteractableLibraryEntries(InteractableGroup group)
        {
            ClearBrowser();
            _selectedInteractableGroupTitle.text = group.groupContent.name;
            LoadLibraryEntriesForGroup(group);
            ResetScrollPosition();
            _navigationSection.SetActive(true);
            _optionsSection.SetActive(true);
            // Only groups whose content uses a group image can offer image search.
            _imageSearchToggle.interactable = group.groupContent.usesGroupImage;
        }

        private void LoadLibraryEntriesForGroup(InteractableGroup group)
        {
            switch (group.id)
            {
                case InteractableGroup.AI_CHARACTERS_ID:
                    break;
                // Scenario Tools
                case InteractableGroup.SCENARIO_TOOLS_ID:
                    InitializeLibraryEntriesForScenarioTools();
                    break;
                default:
                    InitializeLibraryEntriesForInteractableGroup(group);
                    break;
            }

            // Tiles are built in list order, which for ordinary groups is sorted by title.
            CreateLibraryObjectsFromDataEntries(createDataEntries);
        }

        private void InitializeLibraryEntriesForScenarioTools()
        {
            createDataEntries.Clear();
            // Scenario Tools holds one fixed entry for the relation link tool rather than loaded
            // interactables.
            var relationLink = _scenarioEditorUIManager.DataEntries.GetScenarioToolDataEntry(ScenarioTool.RelationLink);
            createDataEntries.Add(relationLink);
        }

        private void InitializeLibraryEntriesForInteractableGroup(InteractableGroup group)
        {
            var createData = GetInteractableCreateDataForGroup(group);
            createDataEntries.Clear();
            foreach (var c in createData)
            {
                var dataEntry = _scenarioEditorUIManager.DataEntries.GetDataEntry(c.interactableIdentifier);
                // Create data whose interactable has no data entry is logged and skipped, so the
                // list can be shorter than createData.
                if (dataEntry == null)
                {
                    Debug.LogError($"Failed to find interactable data for {c.interactableIdentifier}");
                    continue;
                }

                createDataEntries.Add(dataEntry);
            }

            if (createDataEntries.Count != 0)
            {
                // Sorted by title with string.CompareTo, which follows the current culture's
                // ordering.
                createDataEntries.Sort((a, b) => a.title.CompareTo(b.title));
            }
        }

        private void ClearBrowser()
        {
            // Releasing returns each tile to its pool, which deactivates it and moves it to the
            // end of the content.
            for (int i = 0; i < _interactableGroupEntryObjects.Count; i++)
            {
                _interactableGroupEntryObjectPool.Release(_interactableGroupEntryObjects[i]);
            }

            _interactableGroupEntryObjects.Clear();

            for (int i = 0; i < _libraryEntryObjects.Count; i++)
            {
                _libraryEntryObjectPool.Release(_libraryEntryObjects[i]);
            }

            _libraryEntryObjects.Clear();
            
            ClearEmptyListEntries();
        }

        private void ClearEmptyListEntries()
        {
            // Filler tiles are destroyed, not pooled; Unity removes them at the end of the frame.
            for (int i = _emptyListEntryObjects.Count - 1; i >= 0; i--)
            {
                Destroy(_emptyListEntryObjects[i]);
            }

            _emptyListEntryObjects.Clear();
        }

        private void CreateLibraryObjectsFromDataEntries(List<CreateDataEntry> createDataEntries)
        {
            for (int i = 0; i < createDataEntries.Count; i++)
            {
                var libListEntryObj = _libraryEntryObjectPool.Get();
                libListEntryObj.name = createDataEntries[i].title;
                libListEntryObj.GetComponent<DraggableLibraryListEntry>().SetTileData(createDataEntries[i]);
                _libraryEntryObjects.Add(libListEntryObj);
            }

            // Pads to _fullListCount rows: with 9 rows and 4 entries, 5 empty tiles are added.
            // With 9 or more entries none are added, since the bound is zero or below.
            for (int i = 0; i < _fullListCount - _libraryEntryObjects.Count; i++)
            {
                var emptyLibEntry = Instantiate(_emptyLibraryListEntryPrefab, _scrollView.content);
                _emptyListEntryObjects.Add(emptyLibEntry);
            }
        }

        private void CreateInteractableGroupObjects(List<InteractableGroupEntry> interactableGroupEntries)
        {
            for (int i = 0; i < interactableGroupEntries.Count; i++)
            {
                var e = interactableGroupEntries[i];
                var interactableGroupEntryObj = _interactableGroupEntryObjectPool.Get();
                interactableGroupEntryObj.name = e.name;
                interactableGroupEntryObj.GetComponent<InteractableGroupListEntry>().SetEntryData(e);
                _interactableGroupEntryObjects.Add(interactableGroupEntryObj);
            }

            // Same padding for the group list, counted against group tiles.
            for (int i = 0; i < _fullListCount - _interactableGroupEntryObjects.Count; i++)
            {
                var emptyLibEntry = Instantiate(_emptyLibraryListEntryPrefab, _scrollView.content);
                _emptyListEntryObjects.Add(emptyLibEntry);
            }
        }

        /// <summary>
        /// Rebuilds the filler after a search so the shown results plus empty tiles still fill
        /// _fullListCount rows; e.g. 3 matches with 9 rows give 6 empty tiles. New tiles become
        /// last children, so they sit below the results.
        /// </summary>
        private void CreateLeftoverEmptyTilesFromSorting(List<CreateDataEntry> dataEntries)
        {
            ClearEmptyListEntries();
            for (int i = 0; i < _fullListCount - dataEntries.Count; i++)
            {
                var emptyTileObj = Instantiate(_emptyLibraryListEntryPrefab, _scrollView.content);
                _emptyListEntryObjects.Add(emptyTileObj);
            }
        }
        
        /// <summary>
        /// Group-list version of the padding above, counting group entries instead of data entries.
        /// </summary>
        private void CreateLeftoverEmptyTilesFromSorting(List<InteractableGroupEntry> dataEntries)
        {
            ClearEmptyListEntries();
            for (int i = 0; i < _fullListCount - dataEntries.Count; i++)
            {
                var emptyTileObj = Instantiate(_emptyLibraryListEntryPrefab, _scrollView.content);
                _emptyListEntryObjects.Add(emptyTileObj);
            }
        }
        
        public void NavigateToGroup(int groupId)
        {
            // First throws if no displayed group has this id, so RefreshDisplayedGroupEntries must
            // have built the group list beforehand.
            var targetEntry = _displayedGroupEntries.First(entry => entry.data.id == groupId);
            _selectedGroup = targetEntry.data;
            // The search bar is shown only inside a group; InitializeInteractableGroupEntries and
            // OnDisable hide it again.
            _searchBar.SetActive(true);
            InitializeInteractableLibraryEntries(_selectedGroup.Value);
        }

        public void NavigateBack()
        {
            InitializeInteractableGroupEntries();
        }

        public void ResetInterface()
        {
            // Turning the toggle off raises onValueChanged with false, which OnImageSearchToggled
            // ignores.
            _imageSearchToggle.isOn = false;
        }

        /// <summary>
        /// Starts an image search only when the toggle is switched on, using the open group's
        /// image. With no group open, .Value would throw, so this relies on the toggle being
        /// interactable only inside a group that uses a group image.
        /// </summary>
        private void OnImageSearchToggled(bool selected)
        {
            if (!selected)
            {
                return;
            }
        
            // get the image from group content
            var imageName = _selectedGroup!.Value.groupContent.imageFileName;
            // The texture is looked up by the group's image file name and handed to the
            // ImageSearch component.
            var texture = EchoCreate.images.GetTexture(imageName, null);
            _imageSearch.LoadImage(texture);
        }

        private void CalculateScenarioTileSize()
        {
            // Splits the scroll view height, less the gaps between rows, evenly over
            // _fullListCount rows; e.g. height 700, spacing 10 and 9 rows give (700 - 80) / 9 ≈
            // 68.9.
            var height = _scrollView.GetComponent<RectTransform>().rect.height;
            var spacing = _scrollView.content.GetComponent<VerticalLayoutGroup>().spacing * (_fullListCount - 1);
            var actualHeight = height - spacing;
            _listEntryHeight = actualHeight / _fullListCount;
            // Only library tiles and empty tiles are resized; group tiles keep their own size.
            foreach (var tile in _libraryEntryObjects)
            {
                tile.GetComponent<LibraryListEntry>().SetTileSize(_listEntryHeight);
            }

            foreach (var emptyTile in _emptyListEntryObjects)
            {
                emptyTile.GetComponent<EmptyLibraryListEntry>().SetTileSize(_listEntryHeight);
            }
        }

        /// <summary>
        /// Unity calls this when this RectTransform's size changes, so tile heights follow layout
        /// changes.
        /// </summary>
        private void OnRectTransformDimensionsChange()
        {
            CalculateScenarioTileSize();
        }

        private void ResetScrollPosition()
        {
            // (0, 1) is the top-left of the scroll range, so the list starts at its first entry.
            _scrollView.normalizedPosition = new Vector2(0, 1);
            Canvas.ForceUpdateCanvases();
        }
        
        private void RefreshDisplayedGroupEntries()
        {
            var scenario = EchoCreate.scenarios.SelectedScenario;

            // The manager's group list must already be loaded; OpenBrowserPage reloads it before
            // calling InitializeInteractableGroupEntries.
            var displayedGroups = _libraryUIManager.GetInteractableGroupEntriesForScenario(scenario);
                
            _displayedGroupEntries.Clear();
            _displayedGroupEntries.AddRange(displayedGroups);

            if (_displayedGroupEntries.Count != 0)
            {
                // Sorted by name with the current culture's ordering before the fixed entry is
                // added.
                _displayedGroupEntries.Sort((a, b) =>
                       a.name.CompareTo(b.name));
            }

            var scenarioToolsEntry = CreateScenarioToolsGroupEntry();
            // Inserted after sorting so Scenario Tools always comes first.
            _displayedGroupEntries.Insert(0, scenarioToolsEntry);
        }

        private List<InteractableCreateData> GetInteractableCreateDataForGroup(InteractableGroup group)
        {
            var scenario = EchoCreate.scenarios.SelectedScenario;
            var interactableDatas = EchoCreate.interactables.GetLoadedInteractables();
            var createDatas = EchoCreate.interactables.GetLoadedCreationData();
            List<InteractableCreateData> createData = new List<InteractableCreateData>();
            // Each pair holds a model identifier and its create data.
            var zipped = InteractableUtility.ToModelIdentifierCreateData(interactableDatas, createDatas);
            for (int i = 0; i < zipped.Length; i++)
            {
                var (modelIdentifier, interactableCreateData) = zipped[i];
                // An empty or null model identifier matches every scenario; otherwise it must
                // equal the scenario's identifier, and the group id must match as well.
                if (string.IsNullOrEmpty(modelIdentifier) || modelIdentifier == scenario.modelIdentifier)
                {
                    if (interactableCreateData.interactableContent.groupId == group.id)
                    {
                        createData.Add(zipped[i].Item2);
                    }
                }
            }

            return createData;
        }

        #region Object Pooling

        private GameObject CreateNewLibraryEntryObject()
        {
            return Instantiate(_libraryListEntryPrefab, _scrollView.content);
        }

        private GameObject CreateNewInteractableGroupEntryObject()
        {
            return Instantiate(_interactableGroupListEntryPrefab, _scrollView.content);
        }

        private void GetNewInteractableGroupEntryObject(GameObject instance)
        {
            // Moving the tile to the end on get keeps new tiles in the order they are requested.
            instance.transform.SetAsLastSibling();
            instance.SetActive(true);
        }

        private void ReleaseEntryObject(GameObject instance)
        {
            // Released tiles are hidden and pushed to the end, so active tiles keep the top of the
            // list.
            instance.SetActive(false);
            instance.transform.SetAsLastSibling();
        }

        #endregion

        #region Search

        private void SortAndEnableItemsFromSearchQueryForInteractableGroups(string query)
        {
            // Search returns an array of matching tiles, capped at _maxSearchResults; its order
            // becomes the display order.
            var sorted = _interactableGroupEntryObjects.Search(query, _maxSearchResults);
            
            // clear search results
            for (int i = 0; i < _interactableGroupEntryObjects.Count; i++)
            {
                // A tile is shown only if it is in the results, and its sibling index is set to
                // its position there.
                var index = Array.IndexOf(sorted, _interactableGroupEntryObjects[i]);
                var enable = index != -1;
                _interactableGroupEntryObjects[i].gameObject.SetActive(enable);
                if (enable)
                {
                    _interactableGroupEntryObjects[i].transform.SetSiblingIndex(index);
                }
            }

            // The count of shown results sizes the filler; each result was activated in the loop
            // above.
            var currentGroups = sorted
                .Where(go => go.activeSelf)
                .Select(go => go.GetComponent<InteractableGroupListEntry>().EntryData)
                .ToList();
            CreateLeftoverEmptyTilesFromSorting(currentGroups);
        }

        private void SortAndEnableItemsFromSearchQueryForLibraryEntries(string query)
        {
            // Same filtering as the group search, applied to the open group's library tiles.
            var sorted = _libraryEntryObjects.Search(query, _maxSearchResults);
            
            // clear search results
            for (int i = 0; i < _libraryEntryObjects.Count; i++)
            {
                var index = Array.IndexOf(sorted, _libraryEntryObjects[i]);
                var enable = index != -1;
                _libraryEntryObjects[i].gameObject.SetActive(enable);
                if (enable)
                {
                    _libraryEntryObjects[i].transform.SetSiblingIndex(index);
                }
            }

            var currentDataEntries = sorted
                .Where(go => go.activeSelf)
                .Select(go => go.GetComponent<DraggableLibraryListEntry>().EntryData)
                .ToList();
            CreateLeftoverEmptyTilesFromSorting(currentDataEntries);
        }

        #endregion
        
        private static InteractableGroupEntry CreateScenarioToolsGroupEntry()
        {
            // Scenario Tools is a built-in group marked as not a folder, unlike the loaded groups,
            // which CreateLibraryUIManager marks as folders.
            var createGroup = InteractableGroup.ScenarioToolsGroup;

            return new InteractableGroupEntry
            {
                name = createGroup.groupContent.name,
                isFolder = false,
                data = createGroup,
            };
        }
    }
}
