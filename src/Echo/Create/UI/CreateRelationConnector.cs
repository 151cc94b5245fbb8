/*
 * Lets the user drag a relation line out of a node's connector and drop it on another node's
 * connector. Dragging creates a line through the manager's node editor, and the line follows the
 * pointer or snaps to a hovered connector. On drop, the line is either registered as a relation on
 * both connectors and in the node editor, with new creation data recorded, or destroyed.
 * InitializeFromCreationData rebuilds a stored relation without recording data again. Initialize
 * must run before any line is created, because every path to CreateLine goes through _manager.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Echo.Create.UI
{
    /// <summary>
    /// Connector that is able to draw a <see cref="CreateRelationLine"/> and draw relations between different 
    /// <see cref="NodeDataEntry"/>.
    /// </summary>
    public class CreateRelationConnector : 
        MonoBehaviour, 
        IBeginDragHandler, 
        IDragHandler, 
        IEndDragHandler,
        IPointerEnterHandler,
        IPointerExitHandler
    {
        /// <summary>
        /// Side of the <see cref="NodeDataEntry"/> that the connector is attached to.
        /// </summary>
        [SerializeField]
        private ConnectorSide _side;

        /// <summary>
        /// The node parent that the connector is attached to.
        /// </summary>
        public CreateNodeBase ParentNode { get; private set; }

        /// <summary>
        /// List of all connected <see cref="CreateRelationLine"/>s.
        /// </summary>
        public readonly List<CreateRelationLine> connectedLines = new();

        /// <summary>
        /// The side of the <see cref="NodeDataEntry"/> that the connector is attached to.
        /// </summary>
        public ConnectorSide Side => _side;
        
        /// <summary>
        /// Set only by Initialize; until then, CreateLine and InitializeFromCreationData would
        /// dereference null.
        /// </summary>
        private ScenarioEditorUIManager _manager;
        
        /// <summary>
        /// Line created in OnBeginDrag; while it is null, OnDrag and OnEndDrag return without doing
        /// anything.
        /// </summary>
        private CreateRelationLine _relationLineToConnect;
        
        /// <summary>
        /// Last connector found under the pointer in OnDrag; OnEndDrag decides from this cached
        /// value, not from the drop event.
        /// </summary>
        private CreateRelationConnector _hoveredConnector;
        /// <summary>
        /// Captured once at drag start, so the line's start stays at this connector for the whole
        /// drag.
        /// </summary>
        private Vector3 _connectionStartPosition;

        /// <summary>
        /// GetComponentInParent also checks this GameObject itself, so a connector placed on the
        /// node's own object still finds its node.
        /// </summary>
        private void Awake()
        {
            ParentNode = GetComponentInParent<CreateNodeBase>();
        }
        
        public void Initialize(ScenarioEditorUIManager manager)
        {
            _manager = manager;
        }

        /// <summary>
        /// Unlike CreateRelationFromDrop, this path never calls AddRelationCreationData, so the
        /// stored data it reads is not added to the builder a second time.
        /// </summary>
        public void InitializeFromCreationData(RelationCreationData creationData)
        {
            var childNode = _manager.NodeEditor.GetNode(creationData.childIdentifier);
            if(childNode == null)
            {
                Debug.LogError("Could not find node with identifier " + creationData.childIdentifier);
                return;
            }

            // The side is stored as an int by CreateRelationDataFromConnection, so it is cast back
            // to ConnectorSide here.
            var connectorOnChild = childNode.GetConnectorAtSide((ConnectorSide)creationData.childConnector);
            if(connectorOnChild == null)
            {
                Debug.LogError($"Could not find connector with side {creationData.childConnector}");
                return;
            }

            var line = CreateLine();
            line.SetPosition(transform.position, connectorOnChild.transform.position);
            CreateRelation(line, connectorOnChild);
        }
        
        /// <summary>
        /// A line is created for every drag, whether or not the drop later finds a valid target.
        /// </summary>
        public void OnBeginDrag(PointerEventData eventData)
        {
            _relationLineToConnect = CreateLine();
            _relationLineToConnect.SetDraggable();
            _relationLineToConnect.SetPosition(transform.position, eventData.position);
            _connectionStartPosition = transform.position;
        }

        public void OnDrag(PointerEventData eventData)
        {
            if(_relationLineToConnect == null)
                return;
            
            // The first hovered object carrying a connector wins; if one is found, the line's end
            // snaps to that connector instead of the pointer.
            _hoveredConnector = GetConnectorHoveredOver(eventData);

            if (_hoveredConnector != null)
            {
                _relationLineToConnect.SetPosition(_connectionStartPosition, _hoveredConnector.transform.position);
                return;
            }
            
            _relationLineToConnect.SetPosition(_connectionStartPosition, eventData.position);
        }

        private CreateRelationConnector GetConnectorHoveredOver(PointerEventData pointerEventData)
        {
            var results = pointerEventData.hovered;
            
            foreach(var result in results)
            {
                if(result.TryGetComponent(out CreateRelationConnector connector))
                    return connector;
            }
            return null;
        }
        
        public void OnEndDrag(PointerEventData eventData)
        {
            if(_relationLineToConnect == null)
                return;
            
            // An invalid or missing target destroys the line, and no creation data is recorded.
            if (CanCreateRelationWithConnector(_hoveredConnector))
                CreateRelationFromDrop(_relationLineToConnect, _hoveredConnector);
            else
                Destroy(_relationLineToConnect.gameObject);
        }

        public void ClearRelations()
        {
            // Iterating from the end keeps the remaining indexes valid if ConfirmRemove takes the
            // line out of this list.
            for (int i = connectedLines.Count-1; i >= 0; i--)
            {
                connectedLines[i].ConfirmRemove();
            }
        }

        /// <summary>
        /// Checks if we can actually create the relation from this start node out from the <see cref="CreateNodeBase"/>
        /// and to the targeted <see cref="CreateNodeBase"/> denoted by the given <paramref name="connectorToCheck"/>.
        /// </summary>
        private bool CanCreateRelationWithConnector(CreateRelationConnector connectorToCheck)
        {
            // Rejects a null target, the same node, a node already linked through any of this
            // node's connectors, and two link nodes. Example: if A's left connector already has a
            // line to B, dragging from A's right connector to B fails in the loop below.
            if(connectorToCheck == null) 
                return false;
            
            var connectorParent = connectorToCheck.ParentNode;
            
            bool cannotCreateRelationBackToParent = connectorParent == ParentNode;
            if (cannotCreateRelationBackToParent) 
                return false;
            
            foreach (var connector in ParentNode.Connectors)
            {
                // we already  create a relation for this connector, currently can't create a bi-directional relation between nodes
                foreach (var line in connector.connectedLines)
                {
                    foreach (var node in line.connectedNodes)
                    {
                        bool alreadyHaveConnectionWithNode = node == connectorParent;
                        if (alreadyHaveConnectionWithNode)
                            return false;
                    }
                }
            }
            
            // GetType compares exact types, so a subclass of CreateRelationLinkNode does not count
            // as a link node here.
            bool tryingToConnectLinkNodes = connectorParent.GetType() == typeof(CreateRelationLinkNode) &&
                                            ParentNode.GetType() == typeof(CreateRelationLinkNode);
            if (tryingToConnectLinkNodes)
                return false;
            
            return true;
        }
        
        private CreateRelationLine CreateLine()
        {
            var line = _manager.NodeEditor.GetNewRelationLine().GetComponent<CreateRelationLine>();
            // As the first sibling, the line is drawn before later UI siblings and so appears
            // behind them.
            line.transform.SetAsFirstSibling();
            line.Initialize(_manager);
            
            return line;
        }
        
        private void CreateRelationFromDrop(CreateRelationLine line, CreateRelationConnector connector)
        {
            // Each drop gets a fresh GUID as its relation identifier.
            var creationData = CreateRelationDataFromConnection(this, connector);
            CreateRelation(line, connector);
            
            _manager.NodeEditor.builder.AddRelationCreationData(creationData);
        }
        
        /// <summary>
        /// The same line is added to both connectors' lists; this is what lets the duplicate check
        /// in CanCreateRelationWithConnector see it from either node.
        /// </summary>
        private void CreateRelation(CreateRelationLine line, CreateRelationConnector connector)
        {
            line.CreateRelation(this, connector);
            connectedLines.Add(line);
            connector.connectedLines.Add(line);

            _manager.NodeEditor.AddRelationLine(line);
        }
        
        public void OnPointerEnter(PointerEventData eventData)
        {
            
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            
        }

        /// <summary>
        /// Create relation data from the given start and end <see cref="CreateRelationConnector"/>s.
        /// </summary>
        private static RelationCreationData CreateRelationDataFromConnection(CreateRelationConnector start, CreateRelationConnector end)
        {
            // The drag's start connector becomes the parent and the drop target becomes the child;
            // sides are stored as ints.
            return new RelationCreationData()
            {
                relationIdentifier = System.Guid.NewGuid().ToString(),
                parentIdentifier = start.ParentNode.DataEntry.Identifier,
                childIdentifier = end.ParentNode.DataEntry.Identifier,
                parentConnector = (int)start.Side,
                childConnector = (int)end.Side
            };
        }
    }
}
