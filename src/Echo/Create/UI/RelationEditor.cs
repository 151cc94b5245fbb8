/*
 * Manages the relation entries listed for the node selected in the node editor, backed by the
 * scenario builder's relation data. Enabling loads the saved relations into pooled entries behind
 * a loading bar, and disabling returns them to the pool; a load waits for any pending clear, a
 * clear waits for any pending load, and IsBusy blocks adding and removing while either runs.
 * Adding first checks that something can be configured, opening a popup and stopping if not, then
 * creates a default relation in the builder and a matching entry. Removing asks for confirmation,
 * removes the builder record, then pools the entry.
 */
using System.Collections.Generic;
using System.Linq;
using Echo.Scenario;
using Echo.Shared;
using OpenUtility.DelayedExecution;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Echo.Create.UI
{
    public class RelationEditor : MonoBehaviour
    {
        [Header("Prefabs")]
        [SerializeField] GameObject _relationListEntry;
        [SerializeField] GameObject _emptyRelationListEntry;

        [Header("Components")]
        [SerializeField] ScrollRect _scrollRect;
        [SerializeField] Toggle _toggle;

        [Header("Loading")]
        [SerializeField] FadeableElement _loadingScreen;
        [SerializeField] CanvasGroup _relationList;
        [SerializeField] TMP_Text _loadingText;
        [SerializeField] Image _loadingImage;

        [Header("Localization Strings")]
        [SerializeField] LocalizedString _popupDeleteTitle;
        [SerializeField] LocalizedString _popupDeleteText;

        [SerializeField] LocalizedString _popupNoRelationsTitle;
        [SerializeField] LocalizedString _popupNoRelationsText;
        [SerializeField] LocalizedString _popupNoRelationsSpiderText;

        [SerializeField] LocalizedString _popupImpossibleConfigurationTitle;
        [SerializeField] LocalizedString _popupImpossibleConfigurationText;
        [SerializeField] LocalizedString _popupUnconfigurableInteractableText;

        [Header("Manager References")]
        [SerializeField] ScenarioEditorUIManager _scenarioEditorUIManager;

        /// <summary>
        /// Entry picked in RemoveRelation, held until the popup confirms so that
        /// ConfirmRemoveRelation knows which one to remove.
        /// </summary>
        RelationListEntry _selectedRelationToRemove;

        /// <summary>
        /// Data entry of the node that was selected when the editor was enabled; adding and
        /// removing use its Identifier to find and own relations.
        /// </summary>
        CreateDataEntry _dataEntry;

        /// <summary>
        /// Tasks kept so that each one can wait for the other, and so IsBusy can tell whether
        /// either is still running.
        /// </summary>
        private Awaitable _initializingRelations;
        private Awaitable _clearingRelations;

        /// <summary>
        /// Editor-level flag; setting it to false through SetHasChanges also clears every entry's
        /// builder flag, but setting it to true does not touch the entries.
        /// </summary>
        public bool HasChanges { get; private set; }
        
        /// <summary>
        /// True as soon as any listed entry's builder reports changes; false for an empty list.
        /// </summary>
        public bool HasRelationsWithChanges
        {
            get
            {
                foreach (RelationListEntry entry in _relations)
                {
                    if (entry.builder.HasChanges)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Null or completed tasks count as idle, so the editor is only busy while a load or clear
        /// is actually running.
        /// </summary>
        private bool IsBusy => (_initializingRelations is { IsCompleted: false }) || (_clearingRelations is { IsCompleted: false });
        
        /// <summary>
        /// _relations holds the active entries in display order, and its index is later mapped to
        /// builder indices; _relationPool holds inactive entries waiting to be reused.
        /// </summary>
        readonly List<RelationListEntry> _relations = new();
        readonly List<RelationListEntry> _relationPool = new();
        
        /// <summary>
        /// Seeds the pool from the children already under the scroll content, so those entries are
        /// reused before any prefab is instantiated.
        /// </summary>
        void Awake()
        {
            // Setup relation pool.
            _relationPool.PopulateWithChildrenOf(_scrollRect.content);
        }

        void OnEnable()
        {
            // Get editor & builder.
            CreateNodeEditor editor = _scenarioEditorUIManager.NodeEditor;
            CreateNodeBase selectedNode = editor.SelectedNode;
            _dataEntry = selectedNode.DataEntry;
            // The toggle stays disabled until SetBaseRelationEditorState runs, at the end of
            // loading or at once when there is nothing to load.
            _toggle.interactable = false;

            // Get relation data.
            RelationCreationData[] creationData = editor.builder.GetRelationCreationData(_dataEntry.Identifier);

            // Get saved relation data.
            string thisIdentifier = _dataEntry.Identifier;
            RelationData[] dataList = editor.builder.GetRelationData(thisIdentifier);

            // If no relations, just open the base relation editor.
            if (dataList.Length == 0)
            {
                // Nothing to load, so the loading screen is hidden without animation and no async
                // work starts.
                SetBaseRelationEditorState(true);
                return;
            }
            
            // Initialize relations.
            _initializingRelations = InitializeRelationsAsync(dataList, creationData);
        }

        /// <summary>
        /// Builds one list entry per saved relation, awaiting each entry's initialization in turn
        /// and updating the loading bar after each one. Titles and heights are set only after all
        /// entries exist.
        /// </summary>
        async Awaitable InitializeRelationsAsync(RelationData[] relationData, RelationCreationData[] creationData)
        {
            // Wait for a previous clear to finish.
            Awaitable clearing = _clearingRelations;
            while (clearing is { IsCompleted: false })
            {
                await Awaitable.NextFrameAsync();
            }

            int totalRelations = relationData.Length;
            float startTime = Time.time;

            // Set list capacity.
            SetRelationListCapacity(totalRelations);

            // Initialize loading bar.
            UpdateLoadingStatus(0, totalRelations);

            // Add relations.
            TimeSlicer.Start();
            for (int i = 0; i < totalRelations; i++)
            {
                await AddRelationFromDataAsync(relationData[i], creationData);
                // Progress is 1-based: with 4 relations the bar reads 1/4, 2/4, 3/4, 4/4 and fills
                // 0.25, 0.5, 0.75, 1.
                UpdateLoadingStatus(i + 1, totalRelations);
            }
            TimeSlicer.Stop();

            // Adjust relation heights & titles.
            foreach (RelationListEntry relation in _relations)
            {
                relation.AdjustEntryHeight();
                relation.SetRelationTitle();
            }

            // Set animation state.
            bool instant = Time.time - startTime < 1f;
            SetBaseRelationEditorState(instant);
        }

        /// <summary>
        /// Sizes the lists only the first time: after that, _relations.Capacity is non-zero even
        /// when the list is empty, because Clear keeps the capacity. The pool is grown to the same
        /// size so that every entry can be returned to it.
        /// </summary>
        void SetRelationListCapacity(int totalRelations)
        {
            if (totalRelations == 0)
            {
                return;
            }

            if (_relations.Capacity != 0)
            {
                return;
            }

            _relations.Capacity = totalRelations;
            if (_relationPool.Capacity < totalRelations)
            {
                _relationPool.Capacity = totalRelations;
            }
        }

        /// <summary>
        /// The entry comes from CreateRelation before it is initialized, and it is appended to
        /// _relations only once its async initialization has finished.
        /// </summary>
        async Awaitable AddRelationFromDataAsync(RelationData relationData, RelationCreationData[] creationData)
        {
            RelationListEntry newRelationListEntry = CreateRelation();
            await newRelationListEntry.InitializeAsync(_scenarioEditorUIManager, creationData, relationData);
            _relations.Add(newRelationListEntry);
        }
        
        void OnDisable()
        {
            // The list is hidden and the loading screen shown right away, so the next enable
            // starts from the loading state while entries are still being pooled.
            _clearingRelations = ClearRelationsAsync();
            _relationList.alpha = 0;
            _loadingScreen.Toggle(true, true);
        }

        public void ToggleWindow(bool selected)
        {
            gameObject.SetActive(selected);
        }

        public void SetHasChanges(bool value)
        {
            HasChanges = value;
            if (value)
            {
                return;
            }

            foreach (RelationListEntry relation in _relations)
            {
                relation.builder.SetHasChanges(false);
            }
        }

        /// <summary>
        /// Returns the 1-based position of the entry among the entries that share its
        /// RelationIdentifier, counting in list order, or -1 if the entry is not listed. With
        /// identifiers A, B, A, checking the third entry returns 2.
        /// </summary>
        public int GetNumberInSameRelationList(RelationListEntry relationToCheck)
        {
            int count = 0;
            string thisRelationIdentifier = relationToCheck.RelationIdentifier;
            foreach (RelationListEntry entry in _relations)
            {
                if (entry.RelationIdentifier == thisRelationIdentifier)
                {
                    count++;
                }

                if (entry == relationToCheck)
                {
                    return count;
                }
            }
            return -1;
        }
        
        /// <summary>
        /// Ignored while a load or clear is running; the change flag is set only if an entry was
        /// actually added.
        /// </summary>
        public void AddRelation()
        {
            if (IsBusy)
            {
                return;
            }
            
            if (AddRelationToEntry())
            {
                SetHasChanges(true);
            }
        }
        
        bool AddRelationToEntry()
        {
            CreateNodeEditor nodeEditor = _scenarioEditorUIManager.NodeEditor;
            RelationCreationData[] data = nodeEditor.builder.GetRelationCreationData(_dataEntry.Identifier);
            // Only interactable and relation link entries can take relations; any other entry type
            // adds nothing and returns false.
            switch (_dataEntry)
            {
                case InteractableCreateDataEntry:
                    return AddRelationToInteractable(nodeEditor, data);
                case RelationLinkDataEntry:
                    return AddRelationToSpider(nodeEditor, data);
            }
            return false;
        }

        bool AddRelationToInteractable(CreateNodeEditor nodeEditor, RelationCreationData[] creationData)
        {
            // Additional check if there are defined relations.
            string thisIdentifier = _dataEntry.Identifier;
            // When the creation data links this interactable to others, at least one of those
            // interactables must be configurable. Otherwise the interactable itself must expose at
            // least two configurable parameters; in either failing case a popup opens and nothing
            // is added.
            if (EchoCreate.interactables.ContainsRelationsWithOtherInteractables(thisIdentifier, creationData))
            {
                if (!EchoCreate.interactables.GetInteractablesForRelation(creationData).Any(interactable => interactable.IsConfigurable()))
                {
                    Popup popup = _scenarioEditorUIManager.MenuManager.defaultPopup;
                    if (popup != null)
                    {
                        popup.OpenWithLocalizedText(_popupImpossibleConfigurationTitle, _popupImpossibleConfigurationText, false);
                    }
                    return false;
                }
            }
            else
            {
                // Fewer than 2 configurable parameters available:
                if (EchoCreate.interactables.GetInteractableByIdentifier(thisIdentifier).interactableContent.parameters.Count(parameter => parameter.GetConfigurable()) < 2)
                {
                    Popup popup = _scenarioEditorUIManager.MenuManager.defaultPopup;
                    if (popup != null)
                    {
                        popup.OpenWithLocalizedText(_popupImpossibleConfigurationTitle, _popupUnconfigurableInteractableText, false);
                    }
                    return false;
                }
            }
            
            // Create relation list entry.
            RelationListEntry newRelationListEntry = CreateRelation();
            _relations.Add(newRelationListEntry);
            
            // Create default relation.
            RelationData relationData = RelationData.CreateDefault(creationData.Length == 0 ? thisIdentifier : creationData[0].relationIdentifier, thisIdentifier);

            // Add relation to builder.
            nodeEditor.builder.AddRelation(relationData);
            
            // Initialize.
            newRelationListEntry.Initialize(_scenarioEditorUIManager, creationData, relationData);
            // The builder record is added before the entry is initialized with it, then the entry
            // writes its default data to the builder, and every entry's title is refreshed.
            newRelationListEntry.AddDefaultEntryDataToBuilder();
            ReTitleExistingRelations();
            return true;
        }

        bool AddRelationToSpider(CreateNodeEditor nodeEditor, RelationCreationData[] creationData)
        {
            // A relation link needs at least two creation data entries before a relation can be
            // added.
            if (creationData.Length < 2)
            {
                Popup popup = _scenarioEditorUIManager.MenuManager.defaultPopup;
                if (popup != null)
                {
                    popup.OpenWithLocalizedText(_popupNoRelationsTitle, _popupNoRelationsSpiderText, false);
                }
                return false;
            }

            if (!EchoCreate.interactables.GetInteractablesForRelation(creationData).Any(interactable => interactable.IsConfigurable()))
            {
                Popup popup = _scenarioEditorUIManager.MenuManager.defaultPopup;
                if (popup != null)
                {
                    popup.OpenWithLocalizedText(_popupImpossibleConfigurationTitle, _popupImpossibleConfigurationText, false);
                }
                return false;
            }
            
            // Create relation list entry.
            RelationListEntry newRelationListEntry = CreateRelation();
            _relations.Add(newRelationListEntry);
            
            // Create default relation.
            string relationIdentifier = creationData[0].relationIdentifier;
            string interactableIdentifier = _dataEntry.Identifier;
            RelationData relationData = RelationData.CreateDefault(relationIdentifier, interactableIdentifier);

            // Add relation to builder.
            nodeEditor.builder.AddRelation(relationData);
            
            // Initialize.
            newRelationListEntry.Initialize(_scenarioEditorUIManager, creationData, relationData);
            newRelationListEntry.AddDefaultEntryDataToBuilder();
            ReTitleExistingRelations();
            return true;
        }
        
        /// <summary>
        /// Removal runs through the popup's confirm callback; with no popup available it runs at
        /// once after logging a warning. The change flag is set either way.
        /// </summary>
        public void RemoveRelation(RelationListEntry relation)
        {
            if (IsBusy)
            {
                return;
            }
            
            _selectedRelationToRemove = relation;
            Popup popup = _scenarioEditorUIManager.MenuManager.defaultPopup;
            if (popup != null)
            {
                popup.OpenWithLocalizedText(_popupDeleteTitle, _popupDeleteText, true);
                popup.onButtonConfirm += ConfirmRemoveRelation;
            }
            else
            {
                Debug.LogWarning("Popup not found");
                ConfirmRemoveRelation();
            }

            SetHasChanges(true);
        }
        
        void ConfirmRemoveRelation()
        {
            RemoveRelationFromScenario();

            // Re-title all relations.
            Execute.NextFrame(ReTitleExistingRelations);
        }

        void RemoveRelationFromScenario()
        {
            // The entry's position in _relations is converted into an index into the builder's
            // full relation data for this owner. If the builder refuses the removal, the entry
            // stays listed and stays selected.
            int relationIndex = _relations.FindIndex(e => e.gameObject == _selectedRelationToRemove.gameObject);

            string interactableIdentifier = _dataEntry.Identifier;
            CreateScenarioBuilder builder = _scenarioEditorUIManager.NodeEditor.builder;
            int relationDataIndex = builder.GetRelationData().IndexInOwnerListToRelationIndex(relationIndex, interactableIdentifier);
            if (!builder.RemoveRelation(relationDataIndex))
            {
                return;
            }
            RelationListEntry entry = _relations[relationIndex];
            DeleteRelation(entry);
            _relations.RemoveAt(relationIndex);
            _selectedRelationToRemove = null;
        }

        void ReTitleExistingRelations()
        {
            foreach (RelationListEntry relation in _relations)
            {
                relation.SetRelationTitle();
            }
        }

        /// <summary>
        /// Takes the first pooled entry and reactivates it, or instantiates the prefab under the
        /// scroll content when the pool is empty.
        /// </summary>
        RelationListEntry CreateRelation()
        {
            RelationListEntry relation;
            if (_relationPool.Count != 0)
            {
                relation = _relationPool[0];
                _relationPool.RemoveAt(0);
                relation.gameObject.SetActive(true);
            }
            else
            {
                GameObject newRelation = Instantiate(_relationListEntry, _scrollRect.content);
                relation = newRelation.GetComponent<RelationListEntry>();
            }
            // Both reused and new entries are moved to this same offset from the end of the
            // content's children, which is also where DeleteRelation parks returned entries.
            int siblingIndex = _scrollRect.content.childCount - 2 - 4;
            relation.transform.SetSiblingIndex(siblingIndex);
            return relation;
        }

        /// <summary>
        /// Clears the entry, moves it to the same sibling offset that CreateRelation uses,
        /// deactivates it and appends it to the pool. It does not remove the entry from _relations,
        /// so callers must do that.
        /// </summary>
        void DeleteRelation(RelationListEntry relation)
        {
            relation.Clear();
            int siblingIndex = _scrollRect.content.childCount - 2 - 4;
            relation.transform.SetSiblingIndex(siblingIndex);
            relation.gameObject.SetActive(false);
            _relationPool.Add(relation);
        }

        void UpdateLoadingStatus(int current, int total)
        {
            // At zero the text is left empty rather than showing 0/total. Callers only pass a
            // non-zero total, because OnEnable returns early when there are no relations.
            _loadingText.text = current == 0 ? string.Empty : $"{current}/{total}";
            _loadingImage.fillAmount = (float)current / total;
         }

        void SetBaseRelationEditorState(bool instant)
        {
            // Prepare base relation editor state.
            if (_relations.Count > 0)
            {
                // Scrolls back to the top only when there are entries to show.
                _scrollRect.verticalNormalizedPosition = 1;
            }
            _relationList.alpha = 1;
            _toggle.interactable = true;

            // Hide loading screen.
            _loadingScreen.Toggle(false, instant);
        }

        /// <summary>
        /// Pools every listed entry and then empties the list. The frame-time limit is awaited
        /// after each entry, so a long list can be spread over several frames. The toggle is
        /// disabled for the whole clear.
        /// </summary>
        async Awaitable ClearRelationsAsync()
        {
            _toggle.interactable = false;

            // Wait for a running initialization to finish.
            Awaitable initializing = _initializingRelations;
            // Waits for the load captured at start, so that entries still being added are pooled
            // too.
            while (initializing is { IsCompleted: false })
            {
                await Awaitable.NextFrameAsync();
            }

            // Despawn all relations.
            foreach (RelationListEntry entry in _relations)
            {
                DeleteRelation(entry);
                
                // Time slice.
                await TimeSlicer.LimitFrameTime(5f);
            }
            _relations.Clear();
            
            _toggle.interactable = true;
        }

        public void OnMediaBrowserExited()
        {
            // Ignored while the editor is inactive, since its entries are then being cleared or
            // sit in the pool.
            if (!isActiveAndEnabled)
            {
                return;
            }
            foreach (RelationListEntry entry in _relations)
            {
                entry.OnMediaBrowserExited();
            }
        }
    }
}
