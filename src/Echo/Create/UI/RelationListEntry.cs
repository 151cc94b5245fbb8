/*
 * Shows one relation in the scenario editor as two columns of entries, conditions and actions, and
 * keeps them in step with a CreateRelationBuilder and with the node editor's copy of the relation.
 * Initialize or InitializeAsync loads the default first entries and adds pooled or newly created
 * entries from a RelationData, then loads the same data into the builder. After that, each add,
 * remove or change in the UI edits the local builder at the entry's list index, builds a
 * RelationData, stops if HasCorruptedConditionLayout reports a bad layout, and otherwise writes
 * the result into the node editor builder at this relation's number. This works only while the
 * order of _conditions and _actions matches the builder's order, with the default entries always
 * at index 0. Removed entries are hidden and pooled for reuse rather than destroyed, and the
 * entry's height is recalculated one frame after its contents change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Echo.Scenario;
using Echo.Shared;
using Newtonsoft.Json.Linq;
using OpenUtility.DelayedExecution;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using JsonConvert = Newtonsoft.Json.JsonConvert;
using Object = UnityEngine.Object;

namespace Echo.Create.UI
{
    /// <summary>
    /// Needs a LayoutElement on the same GameObject, because Awake fetches it and Start and
    /// AdjustEntryHeight read and write its minHeight.
    /// </summary>
    public class RelationListEntry : MonoBehaviour
    {
        [Header("Components")]
        [SerializeField] private TMP_Text _titleText;

        [Header("Condition Prefabs")]
        [SerializeField] private GameObject _conditionEntry;

        [Header("Action Prefabs")]
        [SerializeField] private GameObject _actionEntry;

        [Header("List Objects")]
        [SerializeField] private Transform _conditionsList;
        [SerializeField] private Transform _actionsList;

        [Header("Default Entries")]
        [SerializeField] private RelationConditionListEntry _defaultConditionEntry;
        [SerializeField] private RelationActionListEntry _defaultActionEntry;

        /// <summary>
        /// Active condition entries in display order; an entry's index here is the index used for
        /// it in the builder, and index 0 is always the default entry. The capacity of 10 is only a
        /// starting size, not a limit.
        /// </summary>
        private readonly List<RelationConditionListEntry> _conditions = new List<RelationConditionListEntry>(10);
        /// <summary>
        /// Hidden condition entries waiting for reuse; CreateCondition takes from the front and
        /// DeleteCondition appends to the back.
        /// </summary>
        private readonly List<RelationConditionListEntry> _conditionPool = new List<RelationConditionListEntry>(10);

        private readonly List<RelationActionListEntry> _actions = new List<RelationActionListEntry>(10);
        private readonly List<RelationActionListEntry> _actionPool = new List<RelationActionListEntry>(10);

        private LayoutElement _layoutElement;
        /// <summary>
        /// The entry's minHeight as set up in the scene, read in Start and used by
        /// AdjustEntryHeight as the smallest height the entry may take.
        /// </summary>
        private float _defaultMinHeight;

        private ScenarioEditorUIManager _manager;

        /// <summary>
        /// Local model of this relation; every edit goes through it, and its Build result is what
        /// gets pushed to the node editor and copied to the clipboard.
        /// </summary>
        public readonly CreateRelationBuilder builder = new CreateRelationBuilder();


        // Properties
        public InteractableData[] RelationalInteractableData { get; private set; }
        /// <summary>
        /// Used as the lookup key for a single interactable whenever RelationalInteractableData is
        /// empty.
        /// </summary>
        public string RelationIdentifier { get; private set; }

        public ScenarioEditorUIManager Manager => _manager;

        // Methods

        /// <summary>
        /// Awake is called when the script instance is being loaded.
        /// </summary>
        private void Awake()
        {
            // Awake runs before Initialize can be called on a freshly created entry, so the lists
            // and pools are ready before any data is loaded.
            _layoutElement = GetComponent<LayoutElement>();

            // The default entries take slot 0 up front, so later entries start at index 1 in both
            // the lists and the builder.
            _conditions.Add(_defaultConditionEntry);
            _actions.Add(_defaultActionEntry);

            // The pools start from the existing children of each list container, as gathered by
            // TransformUtility.PopulateWithChildrenOf.
            TransformUtility.PopulateWithChildrenOf(_conditionPool, _conditionsList, 1, true);
            TransformUtility.PopulateWithChildrenOf(_actionPool, _actionsList, 1, true);
        }

        private void Start()
        {
            // Read in Start rather than Awake and stored only once, so later changes that
            // AdjustEntryHeight makes to minHeight never feed back into the baseline.
            _defaultMinHeight = _layoutElement.minHeight;
            SetRelationTitle();
        }

        public void RemoveRelation()
        {
            _manager.RelationEditor.RemoveRelation(this);
        }

        /// <summary>
        /// Initializes entry with creation data.
        /// </summary>
        /// <param name="manager">The UI manager.</param>
        /// <param name="creationData">Relation creation data.</param>
        /// <param name="relationData">Relation data.</param>
        public void Initialize(ScenarioEditorUIManager manager, RelationCreationData[] creationData, RelationData relationData)
        {
            // Synchronous form of InitializeAsync: it creates every entry in one frame, while the
            // async form spreads the work over frames.
            _manager = manager;

            RelationIdentifier = relationData.relationIdentifier;
            RelationalInteractableData = EchoCreate.interactables.GetInteractablesForRelation(creationData);

            // Default condition
            _defaultConditionEntry.ContentChanged += OnConditionContentChanged;
            _defaultConditionEntry.OperatorChanged += OnConditionOperatorChanged;
            _defaultConditionEntry.Initialize(this);

            // Default action
            _defaultActionEntry.DataChanged += OnActionDataChanged;
            _defaultActionEntry.Initialize(this);

            // The UI is filled first and the builder loaded afterwards; the
            // AddConditionFromContent and AddActionFromActionData calls made while filling never
            // touch the builder, so it receives the whole relation once here instead.
            InitializeFromRelationData(relationData);

            builder.Initialize(relationData);

            // Adjust height
            Execute.NextFrame(AdjustEntryHeight);
        }

        /// <summary>
        /// Same steps as Initialize, but awaiting the async loaders, which yield through
        /// TimeSlicer.LimitFrameTime after each added entry so long relations do not stall a single
        /// frame.
        /// </summary>
        public async Awaitable InitializeAsync(ScenarioEditorUIManager manager, RelationCreationData[] creationData, RelationData relationData)
        {
            _manager = manager;

            RelationIdentifier = relationData.relationIdentifier;
            RelationalInteractableData = EchoCreate.interactables.GetInteractablesForRelation(creationData);

            // Default condition
            _defaultConditionEntry.ContentChanged += OnConditionContentChanged;
            _defaultConditionEntry.OperatorChanged += OnConditionOperatorChanged;
            _defaultConditionEntry.Initialize(this);

            // Default action
            _defaultActionEntry.DataChanged += OnActionDataChanged;
            _defaultActionEntry.Initialize(this);

            // Conditions are finished before actions start, because the await holds this method
            // until the condition loader completes.
            await InitializeFromRelationDataAsync(relationData);

            builder.Initialize(relationData);

            // Adjust height
            Execute.NextFrame(AdjustEntryHeight);
        }

        private void InitializeFromRelationData(RelationData data)
        {
            InitializeConditionsFromRelationData(data);
            InitializeActionsFromRelationData(data);
        }

        private async Awaitable InitializeFromRelationDataAsync(RelationData data)
        {
            await InitializeConditionsFromRelationDataAsync(data);
            await InitializeActionsFromRelationDataAsync(data);
        }

        private void InitializeConditionsFromRelationData(RelationData data)
        {
            // The conditions token can be a flat array or an object with "conditional" and
            // "conditions" keys; any other token type matches no case and leaves the default
            // condition as it is.
            switch (data.conditions)
            {
                case JArray conditionsArray:
                    InitializeConditionsFromArray(conditionsArray);
                    break;
                case JObject conditionsObject:
                    InitializeConditionsFromObject(conditionsObject);
                    break;
            }
        }

        private async Awaitable InitializeConditionsFromRelationDataAsync(RelationData data)
        {
            switch (data.conditions)
            {
                case JArray conditionsArray:
                    await InitializeConditionsFromArrayAsync(conditionsArray);
                    break;
                case JObject conditionsObject:
                    await InitializeConditionsFromObjectAsync(conditionsObject);
                    break;
            }
        }

        private void InitializeConditionsFromArray(JArray conditionsArray)
        {
            // An empty array leaves the default condition entry untouched and creates nothing.
            if (conditionsArray.Count == 0)
                return;

            // The first array item goes into the existing default entry instead of a new one. For
            // example, an array of three items fills the default entry and creates two more,
            // leaving _conditions with three entries.
            ConditionContent content = ConditionContent.FromJToken(conditionsArray[0]);
            _defaultConditionEntry.InitializeFromContent(content);

            for (int i = 1; i < conditionsArray.Count; i++)
            {
                ConditionContent conditionContent = ConditionContent.FromJToken(conditionsArray[i]);
                AddConditionFromContent(conditionContent);
            }
        }

        private async Awaitable InitializeConditionsFromArrayAsync(JArray conditionsArray)
        {
            if (conditionsArray.Count == 0)
                return;

            ConditionContent content = ConditionContent.FromJToken(conditionsArray[0]);
            _defaultConditionEntry.InitializeFromContent(content);

            for (int i = 1; i < conditionsArray.Count; i++)
            {
                ConditionContent conditionContent = ConditionContent.FromJToken(conditionsArray[i]);
                RelationConditionListEntry conditionEntry = AddConditionFromContent(conditionContent);

                // Yields after each created condition entry; the default entry at item 0 is filled
                // without yielding.
                await TimeSlicer.LimitFrameTime(5);
            }
        }

        private void InitializeConditionsFromObject(JObject conditionsObject)
        {
            // Expects an object of the form {"conditional": X, "conditions": [...]} whose first
            // element is itself an object; a missing key, an empty array or a non-object first
            // element makes the lookups or casts throw before any entry is filled.
            ConditionalOperator conditionalOperator = ScenarioUtility.ToConditionalOperator(conditionsObject["conditional"].ToString());
            JArray conditionsArray = (JArray)conditionsObject["conditions"];
            JObject conditionsObject0 = (JObject)conditionsArray[0];
            // A first element that has its own "conditional" key is a nested group, so the default
            // entry takes that group's first inner condition instead of the element itself.
            if (conditionsObject0.TryGetValue("conditional", out JToken innerToken))
            {
                ConditionalOperator innerConditionalOperator = ScenarioUtility.ToConditionalOperator(innerToken.ToString());
                JArray innerConditionsArray = (JArray)conditionsObject0["conditions"];
                ConditionContent content = ConditionContent.FromJToken(innerConditionsArray[0]);
                _defaultConditionEntry.InitializeFromContent(content);
                // The remaining members of the first group come first, then the rest of the outer
                // array, which keeps the entries in the same order as the conditions in the JSON.
                InitializeConditionsFromDefaultConditionalObject(conditionsArray, innerConditionsArray, conditionalOperator, innerConditionalOperator);
            }
            else
            {
                ConditionContent content = ConditionContent.FromJToken(conditionsObject0);
                _defaultConditionEntry.InitializeFromContent(content);
                InitializeConditionsFromDefaultObject(conditionsArray, conditionalOperator);
            }
        }

        private async Awaitable InitializeConditionsFromObjectAsync(JObject conditionsObject)
        {
            ConditionalOperator conditionalOperator = ScenarioUtility.ToConditionalOperator(conditionsObject["conditional"].ToString());
            JArray conditionsArray = (JArray)conditionsObject["conditions"];
            JObject conditionsObject0 = (JObject)conditionsArray[0];
            if (conditionsObject0.TryGetValue("conditional", out JToken innerToken))
            {
                ConditionalOperator innerConditionalOperator = ScenarioUtility.ToConditionalOperator(innerToken.ToString());
                JArray innerConditionsArray = (JArray)conditionsObject0["conditions"];
                ConditionContent content = ConditionContent.FromJToken(innerConditionsArray[0]);
                _defaultConditionEntry.InitializeFromContent(content);
                await InitializeConditionsFromDefaultConditionalObjectAsync(conditionsArray, innerConditionsArray, conditionalOperator, innerConditionalOperator);
            }
            else
            {
                ConditionContent content = ConditionContent.FromJToken(conditionsObject0);
                _defaultConditionEntry.InitializeFromContent(content);
                await InitializeConditionsFromDefaultObjectAsync(conditionsArray, conditionalOperator);
            }
        }

        private void InitializeConditionsFromDefaultConditionalObject(JArray conditionsArray, JArray innerConditionsArray,
            ConditionalOperator conditionalOperator, ConditionalOperator innerConditionalOperator)
        {
            // Starts at 1 because inner item 0 is already in the default entry; each of these
            // entries is joined to the one before it by the group's inner operator.
            for (int i = 1; i < innerConditionsArray.Count; i++)
            {
                ConditionContent content = ConditionContent.FromJToken((JObject)innerConditionsArray[i]);
                RelationConditionListEntry conditionListEntry = AddConditionFromContent(content);
                conditionListEntry.SetConditionalOperatorToggle(innerConditionalOperator);
            }

            // Continues with the outer array from its index 1, since outer element 0 was the group
            // that has just been handled.
            InitializeConditionsFromDefaultObject(conditionsArray, conditionalOperator);
        }

        private async Awaitable InitializeConditionsFromDefaultConditionalObjectAsync(JArray conditionsArray, JArray innerConditionsArray,
            ConditionalOperator conditionalOperator, ConditionalOperator innerConditionalOperator)
        {
            for (int i = 1; i < innerConditionsArray.Count; i++)
            {
                ConditionContent content = ConditionContent.FromJToken((JObject)innerConditionsArray[i]);
                RelationConditionListEntry conditionListEntry = AddConditionFromContent(content);
                conditionListEntry.SetConditionalOperatorToggle(innerConditionalOperator);

                // Yields once for each inner condition added from the first group.
                await TimeSlicer.LimitFrameTime(5);
            }

            await InitializeConditionsFromDefaultObjectAsync(conditionsArray, conditionalOperator);
        }

        private void InitializeConditionsFromDefaultObject(JArray conditionsArray, ConditionalOperator conditionalOperator)
        {
            // Outer element 0 was already handled by the caller, so only elements from index 1 are
            // added here.
            for (int i = 1; i < conditionsArray.Count; i++)
            {
                var conditionContentObject = (JObject)conditionsArray[i];

                // An element that has a "conditional" key is a nested group; all of its inner
                // conditions are flattened into consecutive entries.
                if (conditionContentObject.TryGetValue("conditional", out JToken innerToken))
                {
                    ConditionalOperator innerConditionalOperator = ScenarioUtility.ToConditionalOperator(innerToken.Value<string>());
                    JArray innerConditionsArray = (JArray)conditionContentObject["conditions"];

                    for (int j = 0; j < innerConditionsArray.Count; j++)
                    {
                        ConditionContent content = ConditionContent.FromJToken((JObject)innerConditionsArray[j]);
                        RelationConditionListEntry conditionListEntry = AddConditionFromContent(content);
                        // The first condition of a group gets the outer operator, which joins the
                        // group to what comes before it, and the rest get the group's own
                        // operator. For example, with outer X, [A, {Y: [B, C]}], A is in the
                        // default entry, B gets X and C gets Y.
                        ConditionalOperator actualConditionalOperator = j == 0 ? conditionalOperator : innerConditionalOperator;
                        conditionListEntry.SetConditionalOperatorToggle(actualConditionalOperator);
                    }
                }
                else
                {
                    // A plain element is joined to the previous entry by the outer operator.
                    ConditionContent content = ConditionContent.FromJToken(conditionContentObject);
                    RelationConditionListEntry conditionListEntry = AddConditionFromContent(content);
                    conditionListEntry.SetConditionalOperatorToggle(conditionalOperator);
                }
            }
        }

        private async Awaitable InitializeConditionsFromDefaultObjectAsync(JArray conditionsArray, ConditionalOperator conditionalOperator)
        {
            for (int i = 1; i < conditionsArray.Count; i++)
            {
                var conditionContentObject = (JObject)conditionsArray[i];

                if (conditionContentObject.TryGetValue("conditional", out JToken innerToken))
                {
                    ConditionalOperator innerConditionalOperator = ScenarioUtility.ToConditionalOperator(innerToken.Value<string>());
                    JArray innerConditionsArray = (JArray)conditionContentObject["conditions"];

                    for (int j = 0; j < innerConditionsArray.Count; j++)
                    {
                        ConditionContent content = ConditionContent.FromJToken((JObject)innerConditionsArray[j]);
                        RelationConditionListEntry conditionListEntry = AddConditionFromContent(content);
                        ConditionalOperator actualConditionalOperator = j == 0 ? conditionalOperator : innerConditionalOperator;
                        conditionListEntry.SetConditionalOperatorToggle(actualConditionalOperator);
                    }
                }
                else
                {
                    ConditionContent content = ConditionContent.FromJToken(conditionContentObject);
                    RelationConditionListEntry conditionListEntry = AddConditionFromContent(content);
                    conditionListEntry.SetConditionalOperatorToggle(conditionalOperator);
                }

                // Yields once per outer element, so a nested group's inner conditions are all
                // added within one slice.
                await TimeSlicer.LimitFrameTime(5);
            }
        }

        private void InitializeActionsFromRelationData(RelationData data)
        {
            // With no actions the default action entry keeps its current state and no entries are
            // created.
            if (data.actions.Count == 0)
                return;

            List<ConditionActionData> actions = data.actions;
            ConditionActionData action = actions[0];
            // As with conditions, action 0 fills the existing default entry and only actions from
            // index 1 get new entries.
            _defaultActionEntry.InitializeFromActionData(action);

            for (int i = 1; i < actions.Count; i++)
            {
                ConditionActionData actionData = actions[i];
                AddActionFromActionData(actionData);
            }
        }

        private async Awaitable InitializeActionsFromRelationDataAsync(RelationData data)
        {
            if (data.actions.Count == 0)
                return;

            List<ConditionActionData> actions = data.actions;
            ConditionActionData action = actions[0];
            _defaultActionEntry.InitializeFromActionData(action);

            for (int i = 1; i < actions.Count; i++)
            {
                ConditionActionData actionData = actions[i];
                AddActionFromActionData(actionData);

                // Yields once after each added action entry.
                await TimeSlicer.LimitFrameTime(5);
            }
        }

        private RelationConditionListEntry AddConditionFromContent(ConditionContent content)
        {
            // Handlers are subscribed before the entry is initialized and filled; only loading
            // code calls this, and it leaves the builder alone because builder.Initialize later
            // loads the full relation data.
            var condition = CreateCondition();

            condition.ContentChanged += OnConditionContentChanged;
            condition.OperatorChanged += OnConditionOperatorChanged;
            condition.Initialize(this);
            condition.InitializeFromContent(content);

            // Appending keeps _conditions in the same order as the entries on screen, since
            // CreateCondition places every new entry after the earlier active ones.
            _conditions.Add(condition);

            return condition;
        }

        private void AddActionFromActionData(ConditionActionData actionData)
        {
            // Action counterpart of AddConditionFromContent, used only while loading and also
            // leaving the builder untouched.
            var action = CreateAction();

            action.DataChanged += OnActionDataChanged;
            action.Initialize(this);
            action.InitializeFromActionData(actionData);

            _actions.Add(action);
        }

        /// <summary>
        /// Appends the default entries' current condition and action to the builder as new items,
        /// then pushes the rebuilt relation to the node editor like every other edit.
        /// </summary>
        public void AddDefaultEntryDataToBuilder()
        {
            // Update relation in builder
            builder.AddCondition(_defaultConditionEntry.Content);
            builder.AddAction(_defaultActionEntry.ActionData);
            RelationData data = builder.Build();

            // On a corrupt layout the manager is told and the node editor's copy is left
            // unchanged, but the change already made to the local builder stays.
            if (data.HasCorruptedConditionLayout())
            {
                _manager.OnVatalExceptionCaught($"Corrupt condition layout caught at '{nameof(AddDefaultEntryDataToBuilder)}'.");
                return;
            }

            // The relation's position among its sibling relations, as reported by RelationEditor,
            // picks which relation in the node editor builder gets replaced.
            int relationNumber = _manager.RelationEditor.GetNumberInSameRelationList(this);
            _manager.NodeEditor.builder.UpdateRelation(data, relationNumber);
        }

        public void AddCondition()
        {
            // Instantiate, subscribe to events, initialize and add in clone form to list
            var condition = CreateCondition();
            condition.ContentChanged += OnConditionContentChanged;
            condition.OperatorChanged += OnConditionOperatorChanged;
            condition.Initialize(this);
            // Unlike entries loaded from data, a new user-added condition takes the default
            // operator toggle value instead of one given by the data.
            condition.SetDefaultConditionalOperatorToggleValue();
            _conditions.Add(condition);

            // Add condition to builder
            builder.AddCondition(condition.Content);
            // The new condition goes to the end of the builder, which matches its position at the
            // end of _conditions.
            RelationData data = builder.Build();

            if (data.HasCorruptedConditionLayout())
            {
                _manager.OnVatalExceptionCaught($"Corrupt condition layout caught at '{nameof(AddCondition)}'.");
                return;
            }

            // Update relation in node builder
            int relationNumber = _manager.RelationEditor.GetNumberInSameRelationList(this);
            _manager.NodeEditor.builder.UpdateRelation(data, relationNumber);
            Execute.NextFrame(AdjustEntryHeight);
        }

        public void RemoveCondition(RelationConditionListEntry condition)
        {
            // Get index and remove from list
            int condIndex = _conditions.IndexOf(condition);
            // The entry must be in _conditions; otherwise IndexOf returns -1 and RemoveAt throws
            // ArgumentOutOfRangeException. Because the index is taken before removal, it is the
            // same index the builder uses for this condition.
            _conditions.RemoveAt(condIndex);

            // Remove condition in builder
            builder.RemoveCondition(condIndex);
            RelationData data = builder.Build();

            if (data.HasCorruptedConditionLayout())
            {
                _manager.OnVatalExceptionCaught($"Corrupt condition layout caught at '{nameof(RemoveCondition)}'.");
                return;
            }

            // Update relation in node builder
            int relationNumber = _manager.RelationEditor.GetNumberInSameRelationList(this);
            _manager.NodeEditor.builder.UpdateRelation(data, relationNumber);

            // Delete (invert of create)
            DeleteCondition(condition);
            // The entry is hidden and pooled only after the node editor has been updated; an early
            // return on a corrupt layout skips this step.
            Execute.NextFrame(AdjustEntryHeight);
        }

        public void AddAction()
        {
            // Instantiate, subscribe to events, initialize and add in clone form to list
            var action = CreateAction();
            // User-added actions are initialized with no action data, so the builder receives
            // whatever defaults the new entry reports through ActionData.
            action.DataChanged += OnActionDataChanged;
            action.Initialize(this);
            _actions.Add(action);

            // Add action to builder
            builder.AddAction(action.ActionData);
            RelationData data = builder.Build();

            if (data.HasCorruptedConditionLayout())
            {
                _manager.OnVatalExceptionCaught($"Corrupt condition layout caught at '{nameof(AddAction)}'.");
                return;
            }

            int relationNumber = _manager.RelationEditor.GetNumberInSameRelationList(this);
            _manager.NodeEditor.builder.UpdateRelation(data, relationNumber);
            Execute.NextFrame(AdjustEntryHeight);
        }

        public void RemoveAction(RelationActionListEntry action)
        {
            // Get index and remove from list
            int index = _actions.IndexOf(action);
            // Same rule as RemoveCondition: the action must be in _actions, and its list index is
            // the index removed from the builder.
            _actions.RemoveAt(index);

            // Remove action in builder
            builder.RemoveAction(index);
            RelationData data = builder.Build();

            if (data.HasCorruptedConditionLayout())
            {
                _manager.OnVatalExceptionCaught($"Corrupt condition layout caught at '{nameof(RemoveAction)}'.");
                return;
            }

            // Update relation in node builder
            int relationNumber = _manager.RelationEditor.GetNumberInSameRelationList(this);
            _manager.NodeEditor.builder.UpdateRelation(data, relationNumber);

            // Delete (invert of create)
            DeleteAction(action);
            Execute.NextFrame(AdjustEntryHeight);
        }

        public void SetRelationTitle()
        {
            // Only the exact language code "nl-NL" gets the Dutch prefix; any other value falls
            // back to English.
            string prefix = EchoCreate.authentication.currentUser.language == "nl-NL" ? "Relatie " : "Relation ";
            // The shown number is the index from GetActiveSiblingIndex plus one, so index 2 reads
            // as "Relation 3", or "Relatie 3" for nl-NL.
            int number = transform.GetActiveSiblingIndex();
            _titleText.text = prefix + (number + 1);
        }

        public void AdjustEntryHeight()
        {
            // Adjust layout elements min height
            float baseMinHeight = _defaultMinHeight;
            // Running totals for the two columns: the minHeight of every active child that has a
            // LayoutElement is added in; hidden pooled entries and children without a
            // LayoutElement count as zero.
            float minHeight1 = 0;
            float minHeight2 = 0;

            // Each child is cast to RectTransform by the foreach, so the list containers are
            // expected to hold UI children only.
            foreach (RectTransform child in _conditionsList)
            {
                if (!child.gameObject.activeSelf)
                    continue;

                LayoutElement layoutElement = child.GetComponent<LayoutElement>();
                if (layoutElement != null)
                    minHeight1 += layoutElement.minHeight;
            }

            foreach (RectTransform child in _actionsList)
            {
                if (!child.gameObject.activeSelf)
                    continue;

                LayoutElement layoutElement = child.GetComponent<LayoutElement>();
                if (layoutElement != null)
                    minHeight2 += layoutElement.minHeight;
            }

            // The taller column sets the height, and the stored default acts as a floor. For
            // example, with a default of 100, conditions 3 × 50 = 150 and actions 2 × 60 = 120,
            // max(100, 150) + 64 gives 214.
            float minHeight3 = Mathf.Max(minHeight1, minHeight2);
            baseMinHeight = Mathf.Max(baseMinHeight, minHeight3);
            _layoutElement.minHeight = baseMinHeight + 64;
        }

        private void OnActionDataChanged(RelationActionListEntry entry)
        {
            // Get index of sender (the changed entry)
            int index = _actions.IndexOf(entry);

            // Update action (single) in builder
            ConditionActionData data = entry.ActionData;
            // The sender's index in _actions identifies which action in the builder is replaced;
            // only that one action is rewritten.
            builder.UpdateAction(data, index);
            RelationData relationData = builder.Build();

            if (relationData.HasCorruptedConditionLayout())
            {
                _manager.OnVatalExceptionCaught($"Corrupt condition layout caught at '{nameof(OnActionDataChanged)}'.");
                return;
            }

            // Update relation in node builder
            int relationNumber = _manager.RelationEditor.GetNumberInSameRelationList(this);
            _manager.NodeEditor.builder.UpdateRelation(relationData, relationNumber);
        }

        private void OnConditionContentChanged(RelationConditionListEntry entry)
        {
            // Get index of sender (the changed entry)
            int index = _conditions.IndexOf(entry);

            // Update condition (single) in builder
            ConditionContent content = entry.Content;
            // Only the sender's condition content is replaced at its index; its operator is
            // handled separately by OnConditionOperatorChanged.
            builder.UpdateCondition(content, index);
            RelationData data = builder.Build();

            if (data.HasCorruptedConditionLayout())
            {
                _manager.OnVatalExceptionCaught($"Corrupt condition layout caught at '{nameof(OnConditionContentChanged)}'.");
                return;
            }

            // Update relation in node builder
            int relationNumber = _manager.RelationEditor.GetNumberInSameRelationList(this);
            _manager.NodeEditor.builder.UpdateRelation(data, relationNumber);
        }

        private void OnConditionOperatorChanged(RelationConditionListEntry entry, ConditionalOperator conditionalOperator)
        {
            // Get index of sender (the changed entry)
            int index = _conditions.IndexOf(entry);

            // Update conditional operator (single) in builder
            builder.UpdateConditionalOperator(conditionalOperator, index);
            // The operator is stored in the builder at the same index as the sender's condition,
            // so an operator change never moves or replaces the condition content itself.
            RelationData data = builder.Build();

            if (data.HasCorruptedConditionLayout())
            {
                _manager.OnVatalExceptionCaught("Corrupt condition layout caught at 'OnconditionOperatorChanged'.");
                return;
            }

            // Update relation in node builder
            int relationNumber = _manager.RelationEditor.GetNumberInSameRelationList(this);
            _manager.NodeEditor.builder.UpdateRelation(data, relationNumber);
        }

        /// <summary>
        /// Pooled entries are not in _conditions or _actions, so only entries currently in use are
        /// notified.
        /// </summary>
        public void OnMediaBrowserExited()
        {
            // Return if not active
            if (!isActiveAndEnabled)
                return;

            // Notify conditions and actions
            foreach (RelationConditionListEntry condition in _conditions)
                condition.OnMediaBrowserExited();

            // Conditions are notified before actions, and the default entries at index 0 are
            // included in both loops.
            foreach (RelationActionListEntry action in _actions)
                action.OnMediaBrowserExited();
        }

        public void Clear()
        {
            // Remove conditions
            for (int i = _conditions.Count - 1; i >= 1; i--) // 0 is defaultCondition
            {
                // Walking backwards keeps the lower indices valid while removing, and stopping at
                // 1 keeps the default entries. Only the UI lists and pools change here; the
                // builder is not touched.
                RelationConditionListEntry condition = _conditions[i];
                _conditions.RemoveAt(i);
                DeleteCondition(condition);
            }

            // Remove actions
            for (int i = _actions.Count - 1; i >= 1; i--) // 0 is defaultAction
            {
                RelationActionListEntry action = _actions[i];
                _actions.RemoveAt(i);
                DeleteAction(action);
            }
        }

        public InteractableData GetDefaultInteractableForCondition()
        {
            // Empty interactable data means the relation has no linked interactables, so the
            // interactable found by RelationIdentifier is used instead; otherwise the first linked
            // one is the default for conditions.
            if (RelationalInteractableData.Length == 0)
            {
                string identifier = RelationIdentifier;
                return EchoCreate.interactables.GetInteractableByIdentifier(identifier);
            }

            return RelationalInteractableData[0];
        }

        public InteractableData GetDefaultInteractableForAction()
        {
            var length = RelationalInteractableData.Length;
            if (length == 0)
            {
                string identifier = RelationIdentifier;
                return EchoCreate.interactables.GetInteractableByIdentifier(identifier);
            }

            // With exactly one linked interactable, conditions and actions both default to it.
            if (length == 1)
                return RelationalInteractableData[0];

            // With two or more, the choice goes to GetFirstConfigurableInteractable with an
            // argument of 1, unlike the condition default, which always takes element 0.
            return RelationalInteractableData.GetFirstConfigurableInteractable(1);
        }

        public ParameterData GetDefaultParameterForAction()
        {
            InteractableData interactable;
            int paramIndex = 0;

            // If interactables is empty
            int length = RelationalInteractableData.Length;
            if (length == 0)
            {
                string identifier = RelationIdentifier;
                interactable = EchoCreate.interactables.GetInteractableByIdentifier(identifier);
                // In this branch and the next, the parameter index becomes 1 when the interactable
                // has more than one parameter, and 0 otherwise. For example, three parameters give
                // paramIndex 1.
                paramIndex = interactable.interactableContent.parameters.Count > 1 ? 1 : 0;
            }
            // If there is only one or there is only one configurable
            else if (length == 1 || RelationalInteractableData.Count((interactable) => interactable.IsConfigurable()) == 1)
            {
                // This branch is taken when there is exactly one interactable, or exactly one for
                // which IsConfigurable is true among several.
                interactable = RelationalInteractableData.GetFirstConfigurableInteractable();
                paramIndex = interactable.interactableContent.parameters.Count > 1 ? 1 : 0;
            }
            // If there is more than one
            else
            {
                interactable = RelationalInteractableData.GetFirstConfigurableInteractable(1);
            }

            // When there are several configurable interactables, paramIndex stays 0 from its
            // initial value.
            return interactable.interactableContent.parameters.GetFirstConfigurableParameter(paramIndex);
        }

        public InteractableData[] GetAvailableInteractables()
        {
            if (RelationalInteractableData.Length == 0)
            {
                string identifier = RelationIdentifier;
                var interactable = EchoCreate.interactables.GetInteractableByIdentifier(identifier);
                // Wraps the fallback interactable in a new one-element array on each call, so
                // callers always get at least one item.
                return new[] { interactable };
            }

            return RelationalInteractableData;
        }

        private RelationConditionListEntry CreateCondition()
        {
            RelationConditionListEntry component;
            // A pooled entry is reused in preference to instantiating a new one, and it has to be
            // reactivated because DeleteCondition hid it.
            if (_conditionPool.Count != 0)
            {
                component = _conditionPool[0];
                _conditionPool.RemoveAt(0);
                component.gameObject.SetActive(true);
            }
            else
            {
                GameObject go = Instantiate(_conditionEntry, _conditionsList);
                component = go.GetComponent<RelationConditionListEntry>();
            }

            // Puts the entry just in front of the container's last child, which stays at the end.
            // For example, with 4 children a new instance is added as the fifth and then moved to
            // index 3, in front of the old last child.
            component.transform.SetSiblingIndex(_conditionsList.childCount - 2);

            return component;
        }

        private void DeleteCondition(RelationConditionListEntry condition)
        {
            // Only the removed entry is moved, so the remaining active entries keep their order on
            // screen and therefore stay matched with _conditions.
            condition.transform.SetSiblingIndex(_conditionsList.childCount - 2);
            // Deactivating the entry, rather than destroying it, is what lets CreateCondition
            // bring it back later; AdjustEntryHeight also skips it while it is inactive.
            condition.gameObject.SetActive(false);
            _conditionPool.Add(condition);
        }

        private RelationActionListEntry CreateAction()
        {
            RelationActionListEntry component;
            if (_actionPool.Count != 0)
            {
                component = _actionPool[0];
                _actionPool.RemoveAt(0);
                component.gameObject.SetActive(true);
            }
            else
            {
                GameObject go = Instantiate(_actionEntry, _actionsList);
                component = go.GetComponent<RelationActionListEntry>();
            }

            // Same placement rule as for conditions: each new action lands just before the action
            // list's last child.
            component.transform.SetSiblingIndex(_actionsList.childCount - 2);

            return component;
        }

        private void DeleteAction(RelationActionListEntry action)
        {
            // Moves the removed action next to the other pooled ones and hides it, leaving the
            // order of the active action entries unchanged.
            action.transform.SetSiblingIndex(_actionsList.childCount - 2);
            action.gameObject.SetActive(false);
            _actionPool.Add(action);
        }

        [ContextMenu("Copy Relation Data To Clipboard")]
        public void CopyRelationDataToClipboard()
        {
            // Builds from the local builder, so the copied JSON reflects this entry's current
            // state even after a corrupt-layout check has kept the node editor from being updated.
            // The result also goes to the log.
            var relationData = builder.Build();
            string json = JsonConvert.SerializeObject(relationData);
            GUIUtility.systemCopyBuffer = json;
            Debug.Log($"Copied relation data to clipboard:\n{json}");
        }
    }
}
