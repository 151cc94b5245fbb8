using System.Collections.Generic;
using OpenUtility.DelayedExecution;
using UnityEngine;
using UnityEngine.UI;

namespace Echo.Create.UI
{
    /// <summary>
    /// Contains behaviour that corresponds to the model select page of the add scenario wizard.
    /// </summary>
    public class AddScenarioModelPage : MonoBehaviour
    {
        #region Fields

        [Header("Scenario Scrollview")]
        [SerializeField]
        private GameObject _modelTileObject;

        [SerializeField]
        private GameObject _emptyModelTileObject;

        /// <summary>
        /// Empty tiles pad the list up to this many rows. For example, 3 models with 8 gives 5
        /// empty tiles. With 8 or more models, none are added.
        /// </summary>
        [SerializeField]
        private int _fullListCount = 8;

        [SerializeField]
        private Texture2D _modelDefaultThumbnail;

        [SerializeField]
        private ScrollRect _modelScrollview;

        [Header("Add Scenario Wizard")]
        [SerializeField]
        private AddScenarioWizard _wizard;

        private ToggleGroup _toggleGroup;
        private readonly List<GameObject> _modelTileObjectsList = new();
        private readonly List<GameObject> _emptyModelTileObjectsList = new();

        #endregion

        #region Methods

        private void Awake()
        {
            _toggleGroup = GetComponent<ToggleGroup>();
        }
        
        /// <summary>
        /// Fills the model list in the model page with model entries.
        /// Should only be loaded when the page is enabled, so we can load it with the most up-to-date found models.
        /// </summary>
        public void FillModelList()
        {
            // Clear first so tiles from an earlier fill are not shown twice when the page is
            // enabled again.
            ClearModelList();

            List<ModelEntry> modelEntries = GetModelEntriesForSimulationScenario();

            CreateModelTiles(modelEntries);

            // Deferred by one frame, so it runs after the Destroy calls from ClearModelList take
            // effect at the end of this frame.
            Execute.NextFrame(SelectFirstEntryIfNecessary);
        }

        /// <summary>
        /// Selects the first model entry in the list, if the currently selected model is not set.
        /// </summary>
        private void SelectFirstEntryIfNecessary()
        {
            // Keep an existing choice, for example when the user comes back to this page.
            if (!string.IsNullOrEmpty(_wizard.Data.modelIdentifier))
                return;

            if (_modelTileObjectsList.Count == 0)
                return;

            // Because the tile is in the toggle group, switching this toggle on switches the other
            // tiles off.
            _modelTileObjectsList[0].GetComponent<CreateModelTile>().modelToggle.isOn = true;
        }

        /// <summary>
        /// Gets a collection of model entries from the wizard's model entries, that have
        /// applicability for simulation scenarios.
        /// </summary>
        /// <returns>Model entries for simulation scenarios.</returns>
        private List<ModelEntry> GetModelEntriesForSimulationScenario()
        {
            List<ModelEntry> modelEntries = new List<ModelEntry>();

            // Only allow 3D models as a base for a simulation scenario.
            foreach (ModelEntry modelEntry in _wizard.modelEntries)
            {
                if (modelEntry.data.Is2D())
                    continue;

                modelEntries.Add(modelEntry);
            }

            return modelEntries;
        }

        /// <summary>
        /// Create model tiles from a collection of model entries.
        /// </summary>
        /// <param name="entries">The model entries that should reside in the new tiles.</param>
        private void CreateModelTiles(List<ModelEntry> entries)
        {
            foreach (ModelEntry entry in entries)
            {
                // Create the model tile
                GameObject tileObject = Instantiate(_modelTileObject, _modelScrollview.content);
                _modelTileObjectsList.Add(tileObject);

                // The fallback thumbnail is written into the entry itself, so it stays for later
                // fills and for other users of the entry.
                if (entry.thumbnail == null)
                    entry.thumbnail = _modelDefaultThumbnail;

                CreateModelTile createModelTile = tileObject.GetComponent<CreateModelTile>();
                createModelTile.SetTileData(entry);

                // Add the model tile to the toggle group.
                createModelTile.modelToggle.group = _toggleGroup;
            }

            // Add empty tiles that fill up to a fixed amount.
            for (int i = 0; i < _fullListCount - entries.Count; i++)
            {
                GameObject emptyTileObject = Instantiate(_emptyModelTileObject, _modelScrollview.content);
                _emptyModelTileObjectsList.Add(emptyTileObject);
                // The empty tile gets both the real entry count and its own offset, so its style
                // can follow its overall position in the list.
                emptyTileObject.GetComponent<EmptyModelTile>().SetStyleFromListIndex(entries.Count, i);
            }
        }

        private void ClearModelList()
        {
            // Reset the list
            _modelTileObjectsList.Clear();
            // Only the references are dropped here. The tile objects are destroyed through the
            // content's children below.
            _emptyModelTileObjectsList.Clear();

            // Remove all child objects
            for (int i = 0; i < _modelScrollview.content.childCount; i++)
                Destroy(_modelScrollview.content.GetChild(i).gameObject);
        }

        #endregion
    }
}
