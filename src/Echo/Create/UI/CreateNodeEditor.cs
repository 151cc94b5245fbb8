/*
 * Runs the scenario node editor: a scrollable, zoomable UI grid of pooled node objects that
 * mirrors the scenario data held in `builder`. `Initialize` gives the builder deep copies of the
 * selected scenario and its creation data, then spawns a node at each saved position. `OnDrop`
 * validates a dropped thumbnail, spawns a node and records it in the builder with its grid
 * position. `RemoveNode` deletes the builder entries and returns the object to its pool.
 * `_nodesOnGrid` and `_relationLinesOnGrid` track the live objects, and `Clear` destroys them. The
 * pools are built in `Awake`, so `Initialize` and drops depend on `Awake` having run.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.Pool;
using UnityEngine.UI;
using Echo.AI;
using Echo.Scenario;
using Echo.Shared;

namespace Echo.Create.UI
{
    public partial class CreateNodeEditor : MonoBehaviour, IDropHandler
    {
        /* Node Prefabs */
        [Header("Node Prefabs")]
        [SerializeField] private GameObject _interactableNodePrefab;
        /// <summary>
        /// Prefab instantiated by the relation-link node pool. `CreateNode` reads a
        /// `CreateNodeBase` component from every node prefab instance.
        /// </summary>
        [SerializeField] private GameObject _spiderNodePrefab;
        [SerializeField] private GameObject _aiCharacterNodePrefab;
        /// <summary>
        /// Prefab for relation lines, instantiated under `_nodeGrid` by `_relationLinePool`.
        /// </summary>
        [SerializeField] private GameObject _relationLinePrefab; 

        /* Node Grid */
        [Header("Grid")]
        [SerializeField] private RectTransform _nodeGrid;
        [SerializeField] private ScrollRect _nodeGridScrollview;
        /// <summary>
        /// Unscaled grid size captured in `Awake`. `CalculateMinGridScale` uses it as the reference
        /// size, whatever the current zoom.
        /// </summary>
        private Vector2 _originalGridSize;
        /// <summary>
        /// Null until a zoom tween has been started. The zoom buttons check it with
        /// `LeanTween.isTweening`, so clicks during a running zoom are ignored rather than stacked.
        /// </summary>
        private int? _leanTweenZoomId;
        private const float GRID_ZOOM_STEP = 0.1f;
        private const float GRID_MAX_SCALE = 1f;
        private const float GRID_ZOOM_TIME = 0.2f;

        /* References */
        [Header("Manager References")]
        [SerializeField] private ScenarioEditorUIManager _scenarioEditorUIManager;
        [SerializeField] private CreateMenuManager _menuManager;

        /* Localization */
        [Header("Localization Strings")]
        [SerializeField] private LocalizedString _popupWarningTitle;
        [SerializeField] private LocalizedString _popupDuplicateInteractableText;
        [SerializeField] private LocalizedString _popupDuplicateAICharacterText;
        [SerializeField] private LocalizedString _popupMaxAICharacterNodeCountText;

        /// <summary>
        /// Non-null while `CenterGridRoutine` is running, and used by `CenterGrid` as a re-entry
        /// guard.
        /// </summary>
        private IEnumerator _centerRoutine; 

        private Image _nodeGridImage;

        /* Properties */
        public ToggleGroup ToggleGroup { get; private set; }
        public CreateNodeBase SelectedNode { get; private set; }

        /* Objects */
        private readonly List<CreateNodeBase> _nodesOnGrid = new();
        private readonly List<GameObject> _relationLinesOnGrid = new();

        /* Pools */
        private IObjectPool<GameObject> _interactableNodePool;
        private IObjectPool<GameObject> _relationLinkNodePool;
        private IObjectPool<GameObject> _aiCharacterNodePool;
        private IObjectPool<GameObject> _relationLinePool;

        /// <summary>
        /// Holds the editable scenario and creation data. Every node added or removed on the grid
        /// is mirrored here by a matching builder call.
        /// </summary>
        public readonly CreateScenarioBuilder builder = new();

        /***********************************************************************/

        private void Awake()
        {
            ToggleGroup = _scenarioEditorUIManager.ToggleGroup;
            _nodeGridImage = _nodeGrid.GetComponent<Image>();
            _originalGridSize = _nodeGrid.rect.size;

            // Each pool instantiates under the grid on create and runs `ReleaseNodeOrRelationLine`
            // on release. `true` enables Unity's collection check, which throws if an object is
            // released twice. Capacity starts at 10, and once 1000 inactive objects are held,
            // further released objects are passed to `Destroy`.
            _interactableNodePool = new ObjectPool<GameObject>(CreateInteractableNodeObject, ObjectPoolCallback.Enable, ReleaseNodeOrRelationLine, Destroy, true, 10, 1000);
            _relationLinkNodePool = new ObjectPool<GameObject>(CreateRelationLinkNodeObject, ObjectPoolCallback.Enable, ReleaseNodeOrRelationLine, Destroy, true, 10, 1000);
            _aiCharacterNodePool = new ObjectPool<GameObject>(CreateAICharacterNodeObject, ObjectPoolCallback.Enable, ReleaseNodeOrRelationLine, Destroy, true, 10, 1000);
            _relationLinePool = new ObjectPool<GameObject>(CreateRelationLineObject, ObjectPoolCallback.Enable, ReleaseNodeOrRelationLine, Destroy, true, 10, 1000);
        }

        /// <summary>
        /// Deactivating the GameObject, as `ToggleWindow` does, stops its coroutines. Without this
        /// reset `_centerRoutine` would stay set and `CenterGrid` would never run again.
        /// </summary>
        private void OnDisable()
        {
            _centerRoutine = null;
        }

        public void ToggleWindow(bool selected)
        {
            gameObject.SetActive(selected);
        }

        /// <summary>
        /// Shows the editor when the argument is false and hides it when it is true.
        /// </summary>
        public void ToggleWindowInverted(bool selected)
        {
            gameObject.SetActive(!selected);
        }

        public void SetSelectedNode(CreateNodeBase node)
        {
            SelectedNode = node;
        }

        /***********************************************************************/
        /* Initialization and Cleanup
        /***********************************************************************/
        public void Initialize()
        {
            // Creation data is looked up by the selected scenario's identifier. A result whose
            // `scenarioIdentifier` is null or empty counts as missing: the method logs and returns
            // before the builder or grid is touched.
            ScenarioData currentScenario = EchoCreate.scenarios.SelectedScenario;

            var rawCreationData = EchoCreate.scenarios.GetCreationDataByIdentifier(currentScenario.scenarioIdentifier);
            if (string.IsNullOrEmpty(rawCreationData.scenarioIdentifier))
            {
                Debug.LogError($"Opened scenario editor without creation data for scenario {currentScenario.scenarioIdentifier}");
                return;
            }

            // The builder and the grid receive `DeepCopy` results rather than the objects stored
            // in `EchoCreate.scenarios`. The grid is built from the same creation-data copy the
            // builder holds.
            var currentScenarioData = currentScenario.DeepCopy();
            var creationData = rawCreationData.DeepCopy();

            builder.Initialize(currentScenarioData, creationData);
            InitializeGrid(creationData);

            // Runs after the grid is populated, because it measures the spawned node positions.
            ScrollToClosestNode();
        }
        /// <summary>
        /// Builder state is reset first, then every tracked node and line object is destroyed.
        /// </summary>
        public void Clear()
        {
            builder.Clear();
            ClearGrid();
        }

        /// <summary>
        /// Returns the first node whose entry identifier matches, or null. Relation lines are not
        /// searched.
        /// </summary>
        public CreateNodeBase GetNode(string identifier)
        {
            foreach (var node in _nodesOnGrid)
            {
                if (node.DataEntry.Identifier == identifier) return node;
            }
            return null; 
        }

        /// <summary>
        /// Returns true if duplicates are violated.
        /// </summary>
        private bool BreaksDuplicateRule(InteractableCreateDataEntry data)
        {
            foreach (var node in _nodesOnGrid)
            {
                if (node.DataEntry == data) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true if duplicates are violated.
        /// </summary>
        private bool BreaksDuplicateRule(AICharacterCreateDataEntry dataEntry)
        {
            foreach (var node in _nodesOnGrid)
            {
                if (node.DataEntry is not AICharacterCreateDataEntry aiNode) continue;
                if (aiNode.data.characterType == dataEntry.data.characterType) return true;
            }

            return false;
        }

        /***********************************************************************/
        /* Node and Relation Line Tracking
        /***********************************************************************/

        public void AddRelationLine(CreateRelationLine relationLine)
        {
            // Lines taken from `GetNewRelationLine` are only cleaned up by `ClearGrid` if they
            // were registered here.
            _relationLinesOnGrid.Add(relationLine.gameObject);
        }

        /// <summary>
        /// Returns a pooled, activated line object that is not yet tracked; the caller registers it
        /// with `AddRelationLine`.
        /// </summary>
        public GameObject GetNewRelationLine()
        {
            return _relationLinePool.Get();
        }

        /// <summary>
        /// Releases before untracking. Releasing a line that is already in the pool throws because
        /// of the collection check.
        /// </summary>
        public void RemoveRelationLine(CreateRelationLine relationLine)
        {
            _relationLinePool.Release(relationLine.gameObject);
            _relationLinesOnGrid.Remove(relationLine.gameObject);
        }

        /***********************************************************************/
        /* Drag & Drop
        /***********************************************************************/
        public void OnDrop(PointerEventData eventData)
        {
            // Only drags that carry a `DraggableThumbnail` component are accepted; anything else
            // is ignored.
            if (!eventData.pointerDrag.TryGetComponent(out DraggableThumbnail draggableThumbnail)) return;

            var entryData = draggableThumbnail.DataEntry;

            // Validation runs on the thumbnail's own entry, before any copy is made, so duplicate
            // and count checks see the original entry.
            if (!ValidateNodeDrop(entryData)) return;

            // Relation-link and AI entries are replaced by the `FromDefault` result built from the
            // thumbnail's entry. Interactable entries keep the thumbnail's entry object.
            if (entryData is RelationLinkDataEntry relationLinkEntry)
            {
                entryData = RelationLinkDataEntry.FromDefault(relationLinkEntry);
            }
            else if (entryData is AICharacterCreateDataEntry aiCharacterEntry)
            {
                entryData = AICharacterCreateDataEntry.FromDefault(aiCharacterEntry);
            }

            var node = CreateNode(entryData);
            // `CreateNode` throws on unknown entry types, so this check only guards against a null
            // return.
            if (node != null)
            {
                // Sets the world position from the pointer's screen position. This must happen
                // before `AddNodeFromDrop`, which reads the resulting `anchoredPosition` and
                // stores it in the builder.
                node.transform.position = eventData.position;
                AddNodeFromDrop(node);
            }
        }

        /***********************************************************************/
        /* Node Creation and Management
        /***********************************************************************/
        private CreateNodeBase CreateNode(CreateDataEntry entryData)
        {
            // Takes an instance from the pool matching the entry type, then initializes its
            // `CreateNodeBase` component with the entry.
            var nodePrefab = CreateNodePrefabFromCreateData(entryData);
            var node = nodePrefab.GetComponent<CreateNodeBase>();
            node.Initialize(entryData, _scenarioEditorUIManager);
            return node;
        }

        private void AddNodeFromDrop(CreateNodeBase node)
        {
            // The anchored position is the grid-relative coordinate saved in creation data and
            // restored through `StringToVector2` at load.
            var nodePosition = node.RectTransform.anchoredPosition;
            switch (node)
            {
                case CreateInteractableNode interactableNode:
                {
                    var entry = node.DataEntry;
                    // The full interactable definition comes from `EchoCreate.interactables` by
                    // identifier. The node's entry only supplies that identifier.
                    var interactableData = EchoCreate.interactables.GetInteractableByIdentifier(entry.Identifier);

                    builder.AddInteractable(interactableData);
                    builder.AddInteractableCreationData(interactableData, nodePosition);
                    break;
                }
                case CreateRelationLinkNode relationLinkNode:
                {
                    var linkEntry = (RelationLinkDataEntry)node.DataEntry;
                    builder.AddSpiderCreationData(linkEntry.data, nodePosition);
                    break;
                }
                case CreateAICharacterNode aiCharacterNode:
                {
                    AICharacterCreateData data = ((AICharacterCreateDataEntry)node.DataEntry).data;
                    // Uses the first loaded voice when the array is non-null and non-empty; a null
                    // or empty array fails the property pattern and falls back to
                    // `AICharacterVoice.Default`.
                    var defaultVoice = EchoCreate.ai.LoadedVoiceData is {Length : > 0} ? EchoCreate.ai.LoadedVoiceData[0] : AICharacterVoice.Default;
                    builder.AddAICharacter(data, defaultVoice);
                    builder.AddAICharacterCreationData(data, nodePosition);
                    break;
                }
            }

            // Tracking happens after the builder calls, whichever case matched.
            _nodesOnGrid.Add(node);
        }

        public void RemoveNode(CreateNodeBase node)
        {
            // Each case removes the builder entries first, then returns the object to its pool.
            // Relation line GameObjects on the grid are not released here.
            switch (node)
            {
                case CreateInteractableNode interactableNode:
                {
                    var thumbnail = node.DataEntry;
                    string identifier = thumbnail.Identifier;
                    builder.RemoveInteractable(identifier);
                    builder.RemoveInteractableCreationData(identifier);
                    // Interactables drop both the relations they own and the relations that refer
                    // to them. The AI case below removes neither.
                    builder.RemoveOwnedRelations(identifier);
                    builder.RemoveInteractableRelations(identifier);
                    _interactableNodePool.Release(node.gameObject);
                    break;
                }
                case CreateRelationLinkNode relationLinkNode:
                {
                    var thumbnail = node.DataEntry;
                    string identifier = thumbnail.Identifier;
                    builder.RemoveSpiderCreationData(identifier);
                    builder.RemoveOwnedRelations(identifier);
                    _relationLinkNodePool.Release(node.gameObject);
                    break;
                }
                case CreateAICharacterNode aiCharacterNode:
                {
                    var thumbnail = node.DataEntry;
                    var identifier = thumbnail.Identifier;

                    builder.RemoveAICharacter(identifier);
                    builder.RemoveAICharacterCreationData(identifier);
                    _aiCharacterNodePool.Release(node.gameObject);
                    break;
                }
            }

            // Untracking happens after the pool release. A node type that matches no case is only
            // removed from the list.
            _nodesOnGrid.Remove(node);
        }

        /***********************************************************************/
        /* Grid Operations
        /***********************************************************************/
        public void CenterGrid()
        {
            // Ignored while a centering coroutine is already running.
            if (_centerRoutine != null) return;

            _centerRoutine = CenterGridRoutine();
            StartCoroutine(_centerRoutine);
        }
        public void ZoomGridIn()
        {
            if (_leanTweenZoomId != null && LeanTween.isTweening(_leanTweenZoomId.Value)) return;

            ZoomGrid(1);
        }

        public void ZoomGridOut()
        {
            if (_leanTweenZoomId != null && LeanTween.isTweening(_leanTweenZoomId.Value)) return;

            ZoomGrid(-1);
        }

        /// <summary>
        /// Returns the smallest uniform scale at which the unscaled grid still covers the viewport
        /// on both axes. Example: a 1600×900 viewport and a 4000×4000 grid give 0.4 and 0.225, so
        /// 0.4 is returned and the scaled grid is 1600×1600.
        /// </summary>
        private float CalculateMinGridScale()
        {
            var viewportSize = _nodeGridScrollview.viewport.rect.size;
            var targetSize = _originalGridSize;
            
            float widthFitScale = viewportSize.x / targetSize.x;
            float heightFitScale = viewportSize.y / targetSize.y;
            
            return Mathf.Max(widthFitScale, heightFitScale);
        }

        /***********************************************************************/
        /* Grid Creation Helpers
        /***********************************************************************/
        private void InitializeGrid(ScenarioCreationData creationData)
        {
            // Nodes are spawned by kind: interactables, then AI characters, then relation links.
            foreach (var interactableData in creationData.scenarioContent.interactables)
            {
                CreateInteractableNodeFromCreationData(interactableData);
            }

            foreach (var aiCharacterData in creationData.scenarioContent.aiCharacters)
            {
                CreateAICharacterNodeFromCreationData(aiCharacterData);
            }

            foreach (var spiderData in creationData.scenarioContent.spiders)
            {
                CreateRelationLinkNodeFromCreationData(spiderData);
            }

            // Per-node setup runs only after every node from the creation data exists on the grid.
            foreach (var node in _nodesOnGrid)
            {
                node.InitializeFromCreationData();
            }
        }

        private void CreateInteractableNodeFromCreationData(InteractableCreationData data)
        {
            // An identifier with no registered data entry is logged and skipped. The grid then
            // lacks that node while the builder still holds its data.
            var entry = _scenarioEditorUIManager.DataEntries.GetDataEntry(data.interactableIdentifier);
            if (entry == null)
            {
                Debug.LogError($"Missing create data entry for interactable {data.interactableIdentifier}");
                return;
            }

            // Converts the stored position string into the same anchored space that
            // `AddNodeFromDrop` records.
            Vector2 nodePosition = ParameterUtility.StringToVector2(data.interactableContent.nodePosition);
            var node = CreateNode(entry);
            node.RectTransform.anchoredPosition = nodePosition;
            _nodesOnGrid.Add(node);
        }

        private void CreateAICharacterNodeFromCreationData(AICharacterCreationData data)
        {
            var entry = _scenarioEditorUIManager.DataEntries.GetDataEntry(data.characterIdentifier);
            if (entry == null)
            {
                Debug.LogError($"Missing create data entry for AI character {data.characterIdentifier}");
                return;
            }

            Vector2 nodePosition = ParameterUtility.StringToVector2(data.characterContent.nodePosition);
            var node = CreateNode(entry);
            node.RectTransform.anchoredPosition = nodePosition;
            _nodesOnGrid.Add(node);
        }

        private void CreateRelationLinkNodeFromCreationData(RelationLinkCreationData data)
        {
            var entry = _scenarioEditorUIManager.DataEntries.GetDataEntry(data.spiderIdentifier);
            if (entry == null)
            {
                Debug.LogError("Missing create data entry for spider");
                return;
            }

            Vector2 nodePosition = ParameterUtility.StringToVector2(data.spiderContent.nodePosition);
            var node = CreateNode(entry);
            node.RectTransform.anchoredPosition = nodePosition;
            _nodesOnGrid.Add(node);
        }

        private void ClearGrid()
        {
            // Objects are destroyed rather than released, so the pools keep only the inactive
            // instances they already held.
            foreach (var node in _nodesOnGrid) Destroy(node.gameObject);
            _nodesOnGrid.Clear();

            foreach (var line in _relationLinesOnGrid) Destroy(line);
            _relationLinesOnGrid.Clear();
        }

        /// <summary>
        /// Returns a pooled instance, not the prefab, chosen by the entry's runtime type. Any other
        /// entry type throws `NotImplementedException`.
        /// </summary>
        private GameObject CreateNodePrefabFromCreateData(CreateDataEntry data)
        {
            switch (data)
            {
                case InteractableCreateDataEntry:
                    return _interactableNodePool.Get();
                case RelationLinkDataEntry:
                    return _relationLinkNodePool.Get();
                case AICharacterCreateDataEntry:
                    return _aiCharacterNodePool.Get();
                default:
                    throw new System.NotImplementedException($"No implementation found for create data entry {data.GetType()}");
            }
        }

        private bool ValidateNodeDrop(CreateDataEntry entryData)
        {
            // Each failed check shows a warning popup if one is assigned. The drop is rejected
            // either way, since the `?.` makes the popup optional.
            if (entryData is InteractableCreateDataEntry interactableEntry && BreaksDuplicateRule(interactableEntry))
            {
                _scenarioEditorUIManager.MenuManager.defaultPopup?.OpenWithLocalizedText(_popupWarningTitle, _popupDuplicateInteractableText, false);
                return false;
            }

            if (entryData is AICharacterCreateDataEntry aiEntry)
            {
                // The limit check runs before the duplicate check and uses equality. With a
                // maximum of 4, a drop is refused when the builder already holds 4 AI characters.
                if (builder.AICharacterCount == CreateAICharacterNode.MAX_NODE_COUNT)
                {
                    _scenarioEditorUIManager.MenuManager.defaultPopup?.OpenWithLocalizedText(_popupWarningTitle, _popupMaxAICharacterNodeCountText, false);
                    return false;
                }
                
                if (BreaksDuplicateRule(aiEntry))
                {
                    _scenarioEditorUIManager.MenuManager.defaultPopup?.OpenWithLocalizedText(_popupWarningTitle, _popupDuplicateAICharacterText, false);
                    return false;
                }
            }

            return true;
        }


        /* Pool creators/releasers */
        private GameObject CreateInteractableNodeObject()
        {
            // Created at the origin under the grid; `OnDrop` or the load path sets the real
            // position afterwards.
            return Instantiate(_interactableNodePrefab, Vector3.zero, Quaternion.identity, _nodeGrid);
        }

        private GameObject CreateAICharacterNodeObject()
        {
            return Instantiate(_aiCharacterNodePrefab, Vector3.zero, Quaternion.identity, _nodeGrid);
        }

        private GameObject CreateRelationLinkNodeObject()
        {
            return Instantiate(_spiderNodePrefab, Vector3.zero, Quaternion.identity, _nodeGrid);
        }

        private GameObject CreateRelationLineObject()
        {
            return Instantiate(_relationLinePrefab, _nodeGrid);
        }

        /// <summary>
        /// Deactivates the instance and moves it to the last sibling index, counted on the scroll
        /// view's content, so inactive objects sit behind the active ones in the hierarchy.
        /// </summary>
        private void ReleaseNodeOrRelationLine(GameObject instance)
        {
            instance.SetActive(false);
            int lastChildIndex = _nodeGridScrollview.content.childCount - 1;
            instance.transform.SetSiblingIndex(lastChildIndex);
        }
        private void ScrollToClosestNode()
        {
            // With no nodes there is nothing to focus, so the scroll position is left unchanged.
            // Otherwise it jumps instantly, unlike the eased `CenterGrid`.
            if (_nodesOnGrid.Count == 0) return;

            var targetPos = GetPositionOfClosestNodeToCenterOfGrid();
            _nodeGridScrollview.normalizedPosition = targetPos;
        }

        private Vector2 GetPositionOfClosestNodeToCenterOfGrid()
        {
            // Only relation-link nodes are candidates, and distance is measured from the content
            // rect's center using squared lengths. Example: with the center at (0,0), nodes at
            // (300,400) and (-100,50) give 250000 and 12500, so the second is focused.
            if (_nodesOnGrid.Count == 0) return new Vector2(0.5f, 0.5f);

            var gridSize = _nodeGridScrollview.content.rect.center;
            RectTransform closestNode = null;
            float closestDistanceSquared = float.MaxValue;

            foreach (var node in _nodesOnGrid)
            {
                if (node is not CreateRelationLinkNode) continue;
                var rt = node.RectTransform;
                float distanceSquared = (rt.anchoredPosition - gridSize).sqrMagnitude;

                if (distanceSquared < closestDistanceSquared)
                {
                    closestDistanceSquared = distanceSquared;
                    closestNode = rt;
                }
            }

            // No relation-link node was found, so the middle scroll position (0.5, 0.5) is used.
            if (closestDistanceSquared == float.MaxValue) return new Vector2(0.5f, 0.5f);
            return ScrollViewUtility.CalculateFocusedScrollPosition(_nodeGridScrollview, closestNode);
        }

        // Sets the current grid relative to the closest node to the center
        private IEnumerator CenterGridRoutine()
        {
            var targetPos = GetPositionOfClosestNodeToCenterOfGrid();

            // Eases to the target using duration argument 1 and `easeInOutSine`, so repeated
            // presses during the run are blocked by the `_centerRoutine` guard.
            yield return ScrollViewUtility.LerpToScrollPositionCoroutine(
                _nodeGridScrollview,
                targetPos,
                1f,
                EasingFunctions.easeInOutSine
            );

            // Cleared only after the lerp completes, so `CenterGrid` can start a new run.
            _centerRoutine = null;
        }
    }
}
