using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace Echo.Create.UI {
	/// <summary>
	/// Class for node UI components in the scenario editor.
	/// Handles end user interaction with nodes.
	/// </summary>
	public abstract class CreateNodeBase : MonoBehaviour, IPointerDownHandler, IBeginDragHandler, IEndDragHandler, IDragHandler, IPointerEnterHandler, IPointerExitHandler {
		[Header("Base UI")]
		[SerializeField] private GameObject _removeButton;
		[SerializeField] private Toggle _toggle;
		
		/// <summary>
		/// Array of relation connectors that can be connected to other nodes via links.
		/// </summary>
		public CreateRelationConnector[] Connectors { get; private set; }
		
		/// <summary>
		/// Object storing and managing all editor UI elements.
		/// </summary>
		protected ScenarioEditorUIManager ScenarioEditorUIManager { get; private set; }
		
		/// <summary>
		/// The data entry object representing the node.
		/// </summary>
		public CreateDataEntry DataEntry { get; private set; }
		
		/// <summary>
		/// The node's internal RectTransform.
		/// </summary>
		public RectTransform RectTransform {
			get { return _rectTransform; }
		}

		/// <summary>
		/// Whether the node is currently being dragged.
		/// </summary>
		public bool IsMoving { get; private set; }
		
		private RectTransform _rectTransform;
		private Canvas _canvas;
		protected CreateMenuManager _createMenuManager;
		private Vector2 _rawPos;

		protected abstract LocalizedString RemovalPopupTitle { get; }
		protected abstract LocalizedString RemovalPopupText { get; }

		#region Initialization Flow

		protected virtual void Awake() {
			//Initialize global references
			_rectTransform = (RectTransform)transform;
			_canvas = GetComponentInParent<Canvas>();
			_createMenuManager = GetComponentInParent<CreateMenuManager>();
			Connectors = GetComponentsInChildren<CreateRelationConnector>();
		}

		protected virtual void Start() {
			//Add listener for selection
			_toggle.onValueChanged.AddListener(SelectNode);

			//Disable REMOVE button
			_removeButton.SetActive(false);
		}
		
		
		/// <summary>
		/// Initializes basic values from a data entry.
		/// </summary>
		/// <param name="entry">The data entry object containing the basic values.</param>
		/// <param name="manager">The UI manager to use to manage the node.</param>
		public virtual void Initialize(CreateDataEntry entry, ScenarioEditorUIManager manager) {
			//Initialize data entry
			DataEntry = entry;

			//Grab references
			ScenarioEditorUIManager = manager;

			//Connect toggle to group
			_toggle.group = ScenarioEditorUIManager.ToggleGroup;

			//Initialize connectors
			foreach (CreateRelationConnector connector in Connectors)
			{
				connector.Initialize(manager);
			}
		}

		/// <summary>
		/// Initializes nodes that were created through the config manager.
		/// </summary>
		public void InitializeFromCreationData() {
			//Initialize connectors
			InitializeConnectorsFromCreationData();
		}

		/// <summary>
		/// Initializes connectors that were created through the config manager.
		/// </summary>
		private void InitializeConnectorsFromCreationData() {
			//If the node has no connectors, skip.
			if (Connectors.Length == 0) {
				return;
			}
			
			//Grab this node's relation creation datas
			RelationCreationData[] creationDatas = ScenarioEditorUIManager.NodeEditor.builder.GetRelationCreationDataForParent(DataEntry.Identifier);
			//For every relation creation data, grab the correct connector and initialize it.
			foreach (RelationCreationData creationData in creationDatas) {
				CreateRelationConnector relevantConnector = GetConnectorAtSide((ConnectorSide)creationData.parentConnector);
				relevantConnector.InitializeFromCreationData(creationData);
			}
		}

		#endregion

		#region Public Methods
		
		/// <summary>
		/// Grabs a connector based on the side that is being asked for
		/// </summary>
		/// <param name="side">Which side of the node the connector is ON</param>
		/// <returns>The relevant connection point</returns>
		public CreateRelationConnector GetConnectorAtSide(ConnectorSide side) {
			foreach (CreateRelationConnector connector in Connectors) {
				if (connector.Side == side) return connector;
			}

			return null;
		}
		
		#endregion

		#region Node Selection
		/// <summary>
		/// Selects or deselects the node in the UI and notifies the UI manager.
		/// </summary>
		/// <param name="selected">Whether the node should be selected or not.</param>
		public void SelectNode(bool selected) {
			//Don't select node if it is being moved.
			if (IsMoving) return;
			
			if (selected) {
				//Set as selected in UI Manager
				ScenarioEditorUIManager.NodeEditor.SetSelectedNode(this);
			}
			
			//Set remove buttons
			_removeButton.SetActive(selected);

			switch (DataEntry)
			{
				case InteractableCreateDataEntry _:
					ScenarioEditorUIManager.OpenInteractableInformationPage(selected);
					break;
				case RelationLinkDataEntry _:
					ScenarioEditorUIManager.OpenRelationLinkInformationPage(selected);
					break;
				case AICharacterCreateDataEntry _:
					ScenarioEditorUIManager.OpenCharacterInformationPage(selected);
					break;
			}
		}
		
		#endregion

		#region Deletion Methods

		/// <summary>
		/// Removes a node from the system, depending on what type it is.
		/// </summary>
		public virtual void RemoveNode() {
			OnRemoveBaseNode();
		}
		
		/// <summary>
		/// Asks for confirmation, then removes the node from the system, plus any relations it is connected to.
		/// </summary>
		private void OnRemoveBaseNode() {
			Popup popup = _createMenuManager.defaultPopup;
			if (popup != null)
			{
				popup.OpenWithLocalizedText(RemovalPopupTitle, RemovalPopupText, true);
				popup.onButtonConfirm += ConfirmRemoveNode;
			}
			else
			{
				Debug.Log("Popup not found");
				ConfirmRemoveNode();
			}
		}

		private void ConfirmRemoveNode() {
			OnBeforeRemoval();
			//Deselect node
			SelectNode(false);

			//Get all links for this node and delete them.
			foreach (CreateRelationConnector connector in Connectors) {
				connector.ClearRelations();
			}
			
			//Remove node from NodeEditor, which removes the reference and stops the manager from updating it.
			ScenarioEditorUIManager.NodeEditor.RemoveNode(this);
		}

		/// <summary>
		/// Called before the node is removed from the system.
		/// Implementations should call this base method.
		/// </summary>
		protected virtual void OnBeforeRemoval() { }

		#endregion

		#region Move Methods

		public void OnPointerDown(PointerEventData eventData) { }

		public void OnBeginDrag(PointerEventData eventData) {
			IsMoving = true;
			_rawPos = _rectTransform.anchoredPosition;
		}

		public void OnDrag(PointerEventData eventData) {
			_rawPos += eventData.delta / _canvas.scaleFactor; // divide by canvas scale factor to compensate for UI scaling
			_rectTransform.anchoredPosition = SnapToGrid(_rawPos);
		}

		public void OnEndDrag(PointerEventData eventData) {
			IsMoving = false;
			_rectTransform.anchoredPosition = SnapToGrid(_rawPos);
			ScenarioEditorUIManager.NodeEditor.builder.UpdateNodePosition(DataEntry, _rectTransform.anchoredPosition);
		}

		public void OnPointerEnter(PointerEventData eventData) { }

		public void OnPointerExit(PointerEventData eventData) { }

		private readonly Vector2 _gridSize = new Vector2(25f, 25f);

		private Vector2 SnapToGrid(Vector2 pos) {
			Vector2 origin = Vector2.zero;
			
			float x = Mathf.Round((pos.x - origin.x) / _gridSize.x) * _gridSize.x + origin.x;
			float y = Mathf.Round((pos.y - origin.y) / _gridSize.y) * _gridSize.y + origin.y;
			
			return new Vector2(x, y);
		}
		#endregion
	}
}
