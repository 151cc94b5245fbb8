using Echo.Scenario;
using UnityEngine;
using UnityEngine.UI;

namespace Echo.My.UI
{
    /// <summary>
    /// Represents a single environment tile within the <see cref="EnvironmentSelectionUIManager"/> UI.
    ///
    /// Responsibilities:
    /// - Holds and displays the associated <see cref="ModelData"/> for its environment.
    /// - Manages the tile's thumbnail and toggle components.
    /// - Notifies the UI manager when the tile is selected to trigger selection logic and preview updates.
    /// </summary>
    public class EnvironmentTile : MonoBehaviour
    {
        [Header("Tile Components")]
        [SerializeField] Image _environmentThumbnail;
        [SerializeField] Toggle _toggle;

        /// <summary>
        /// Null until SetData runs; GetTileForModel reads it on every tile in the list.
        /// </summary>
        public ModelData Data { get; private set; }

        EnvironmentSelectionUIManager _environmentSelectionUIManager;

        /// <summary>
        /// Runs on every enable, so the tile must sit under an EnvironmentSelectionUIManager for
        /// SelectEnvironment to work.
        /// </summary>
        void OnEnable()
        {
            _environmentSelectionUIManager = GetComponentInParent<EnvironmentSelectionUIManager>();
        }

        public void SelectEnvironment()
        {
            _environmentSelectionUIManager.SelectEnvironment(this);
        }

        public void SetThumbnail(Sprite thumbnail)
        {
            _environmentThumbnail.sprite = thumbnail;
        }

        public void SetData(ModelData model)
        {
            Data = model;
        }

        /// <summary>
        /// Turns the tile's toggle on. Returns false if it was already on.
        /// </summary>
        public bool Select()
        {
            if (_toggle.isOn) return false;

            // In a ToggleGroup this turns the other tiles off; false means it was already on and
            // nothing changed.
            _toggle.isOn = true;
            return true;
        }
    }
}
