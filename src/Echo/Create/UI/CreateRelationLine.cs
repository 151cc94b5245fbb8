/*
 * Draws and manages one relation line between two connectors in the scenario editor's node graph.
 * SetDraggable shows the temporary line; CreateRelation then stores both connectors and parent
 * nodes and switches to the created line. Update keeps the line following its ends while either
 * node moves, using SetPosition's stretch-and-rotate math. Removal reads the builder's relation
 * data: if both ends take part in an active relation, only a warning popup opens; otherwise a
 * confirm popup runs ConfirmRemove, which unlinks the line from connectors, builder and node
 * editor. Initialize must run before CreateRelation, Remove or ConfirmRemove, since they read
 * _manager.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;
using TMPro;
using UnityEngine.UI;
using Echo.Scenario;

namespace Echo.Create.UI
{
    public class CreateRelationLine : MonoBehaviour
    {
        /// <summary>
        /// Only the created line has connectors set, so this guards every connector access in
        /// Update.
        /// </summary>
        bool IsLineCreated => _createdLine.activeSelf;

        [Header("Line Components")]
        [SerializeField] GameObject _temporaryLine;
        [SerializeField] GameObject _createdLine;
        [SerializeField] GameObject _removeButton;
        [SerializeField] Toggle _toggle;

        [Header("Localization Strings")]
        [SerializeField] LocalizedString _popupDeleteLinkTitle;
        [SerializeField] LocalizedString _popupDeleteLinkText;
        [SerializeField] LocalizedString _popupWarningLinkTitle;
        [SerializeField] LocalizedString _popupWarningLinkText;
        /// <summary>
        /// Holds exactly the start and end parent nodes once CreateRelation has run, and is empty
        /// before that.
        /// </summary>
        public readonly List<CreateNodeBase> connectedNodes = new List<CreateNodeBase>();

        CreateRelationConnector _startConnector;
        CreateRelationConnector _endConnector;
        RectTransform _rectTransform;
        ScenarioEditorUIManager _manager;
        SetColorPresetToggle _relationsToggle;


        void Awake()
        {
            _rectTransform = (RectTransform)transform;
            // The created line object must carry a SetColorPresetToggle, or
            // UpdateRelationToggleState fails once connectors are set.
            _relationsToggle = _createdLine.GetComponent<SetColorPresetToggle>();
        }


        void OnEnable()
        {
            // On first enable the connectors are still null, so this returns early; on later
            // enables it recolours the line from the current relation data.
            UpdateRelationToggleState();
        }


        void Update()
        {
            if (IsLineCreated == false)
                return;

            // Repositioning happens only while an end node is moving, so a still graph does no
            // per-frame layout work.
            if (_startConnector.ParentNode.IsMoving || _endConnector.ParentNode.IsMoving)
            {
                RefreshPosition();
            }
        }


        public void Initialize(ScenarioEditorUIManager manager)
        {
            _manager = manager;
        }


        public void SetDraggable()
        {
            _temporaryLine.SetActive(true);
            _createdLine.SetActive(false);
            _removeButton.SetActive(false);
        }


        public void Select(bool selected)
        {
            _removeButton.SetActive(selected);
        }


        /// <summary>
        /// A line whose two ends are still used by an active relation cannot be deleted; the user
        /// gets a non-confirmable warning instead.
        /// </summary>
        public void Remove()
        {
            bool hasActiveRelations = GetHasActiveRelations();
            Popup popup = _manager.MenuManager.defaultPopup;

            if (hasActiveRelations)
            {
                popup.OpenWithLocalizedText(_popupWarningLinkTitle, _popupWarningLinkText, false);
                return;
            }

            popup.OpenWithLocalizedText(_popupDeleteLinkTitle, _popupDeleteLinkText, true);
            // Deletion happens only when the popup's confirm event fires, not at this point.
            popup.onButtonConfirm += ConfirmRemove;
        }


        /// <summary>
        /// Unlinks this line from both connectors, drops the builder's relation creation data for
        /// the two node identifiers, then has the node editor remove the line object.
        /// </summary>
        public void ConfirmRemove()
        {
            _startConnector.connectedLines.Remove(this);
            _endConnector.connectedLines.Remove(this);
            string identifierA = _startConnector.ParentNode.DataEntry.Identifier;
            string identifierB = _endConnector.ParentNode.DataEntry.Identifier;
            _manager.NodeEditor.builder.RemoveRelationCreationData(identifierA, identifierB);
            _manager.NodeEditor.RemoveRelationLine(this);
        }


        public void CreateRelation(CreateRelationConnector start, CreateRelationConnector end)
        {
            _startConnector = start;
            _endConnector = end;

            connectedNodes.Clear();
            connectedNodes.Add(start.ParentNode);
            connectedNodes.Add(end.ParentNode);

            _temporaryLine.SetActive(false);
            _createdLine.SetActive(true);
            _removeButton.SetActive(false);
            // Joining the manager's toggle group lets Unity's ToggleGroup keep at most one line
            // toggle on at a time.
            _toggle.group = _manager.ToggleGroup;

            // Connectors are set by now, so the colour preset reflects whether this pair already
            // has an active relation.
            UpdateRelationToggleState();
        }


        public void RefreshPosition()
        {
            SetPosition(_startConnector.transform.position, _endConnector.transform.position);
        }


        /// <summary>
        /// Stretches and rotates the line from start to end. Example: start (0,0), end (30,40)
        /// gives length 50 and angle atan2(40,30) ≈ 53.13°. The left-middle pivot makes the
        /// rotation swing around the start point, and dividing by lossyScale.x turns world length
        /// into local width, so at scale 0.5 the width is 100.
        /// </summary>
        public void SetPosition(Vector2 start, Vector2 end)
        {
            Vector2 diff = end - start;
            float length = diff.magnitude;
            float angle = Mathf.Atan2(diff.y, diff.x) * Mathf.Rad2Deg;

            _rectTransform.rotation = Quaternion.Euler(0, 0, angle);
            _rectTransform.pivot = new Vector2(0, 0.5f);
            Vector2 newPos = _rectTransform.parent.InverseTransformPoint(start);
            _rectTransform.anchoredPosition = newPos;
            float scale = _rectTransform.lossyScale.x;
            _rectTransform.sizeDelta = new Vector2(length / scale, _rectTransform.sizeDelta.y);
            // Resets the remove button's world rotation so it stays upright however the line is
            // angled.
            _removeButton.transform.eulerAngles = Vector3.zero;
        }


        void UpdateRelationToggleState()
        {
            // Before CreateRelation there is nothing to check, so the toggle keeps its current
            // state.
            if (_startConnector == null || _endConnector == null)
                return;

            bool hasRelations = GetHasActiveRelations();
            _relationsToggle.Toggle(hasRelations);
        }


        /// <summary>
        /// True only when both end nodes take part in an active relation, judged by each node's
        /// type; any node that is neither interactable nor relation link yields false.
        /// </summary>
        bool GetHasActiveRelations()
        {
            RelationData[] relations = _manager.NodeEditor.builder.GetRelationData();
            CreateNodeBase startNode = _startConnector.ParentNode;
            CreateNodeBase endNode = _endConnector.ParentNode;

            bool IsPartOfRelation(CreateNodeBase node) // local function
            {
                if (node is CreateInteractableNode)
                    return FindActiveRelationsForInteractableNode(relations, node, startNode, endNode);
                if (node is CreateRelationLinkNode)
                    return FindActiveRelationsForRelationLinkNode(relations, node, startNode, endNode);
                return false;
            }

            return IsPartOfRelation(startNode) && IsPartOfRelation(endNode);
        }


        bool FindActiveRelationsForInteractableNode(RelationData[] relations, CreateNodeBase interactableNode, CreateNodeBase startNode, CreateNodeBase endNode)
        {
            string interactableIdentifier = interactableNode.DataEntry.Identifier;
            string startIdentifier = startNode.DataEntry.Identifier;
            string endIdentifier = endNode.DataEntry.Identifier;

            for (int i = 0; i < relations.Length; i++)
            {
                RelationData relationData = relations[i];

                if (relationData.IsInteractablePartOfRelation(interactableIdentifier))
                {
                    if (relationData.ownerIdentifier == startIdentifier || relationData.ownerIdentifier == endIdentifier)
                        return true;
                }
            }
            return false;
        }


        bool FindActiveRelationsForRelationLinkNode(RelationData[] relations, CreateNodeBase relationLinkNode, CreateNodeBase startNode, CreateNodeBase endNode)
        {
            // The other end is the one to test against the link's relations.
            CreateNodeBase otherNode = relationLinkNode == startNode ? endNode : startNode;
            if (otherNode == null) // Should not be possible, but is good to check
            {
                Debug.LogError("Something internally is wrong. A relation link node should always be connected to another node before a relation can be created.");
                return false;
            }

            string linkIdentifier = relationLinkNode.DataEntry.Identifier;
            string otherIdentifier = otherNode.DataEntry.Identifier;

            // Only an interactable on the other end can make the link count as active; any other
            // node type returns false.
            if (otherNode is CreateInteractableNode)
            {
                for (int i = 0; i < relations.Length; i++)
                {
                    RelationData relationData = relations[i];
                    if (relationData.ownerIdentifier != linkIdentifier)
                        continue;

                    if (relationData.IsInteractablePartOfRelation(otherIdentifier))
                        return true;
                }
            }
            return false;
        }

    }
}
