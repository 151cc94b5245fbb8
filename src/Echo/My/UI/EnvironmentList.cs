using System.Collections.Generic;
using Echo.Scenario;
using Echo.Shared;
using UnityEngine;
using UnityEngine.UI;

namespace Echo.My.UI
{
    /// <summary>
    /// Generates and maintains the NPC provided environment tile grid within the <see cref="EnvironmentSelectionUIManager"/> scroll view.
    ///
    /// Responsibilities:
    /// - Populates the scroll view with <see cref="EnvironmentTile"/> prefabs based on the set of provided environment models.
    /// - Maintains and exposes a collection of created <see cref="EnvironmentTile"/> instances for external queries and lookups.
    /// - Manages placeholder <c>EmptyEnvironmentTile</c> creation to complete grid rows and maintain a consistent layout.
    /// </summary>
    public class EnvironmentList : MonoBehaviour
    {
        [Header("Prefabs")]
        [SerializeField] GameObject _environmentTilePrefab;
        [SerializeField] GameObject _emptyEnvironmentTilePrefab;

        [SerializeField] Sprite _defaultEnvironmentThumbnail;

        [Header("Settings")]
        [SerializeField] int fullListCount = 6;

        [Header("UI Components")]
        [SerializeField] ScrollRect _environmentListScrollview;

        readonly List<EnvironmentTile> _tiles = new();

        /// <summary>
        /// Holds every instantiated object, placeholders included, while _tiles holds only real
        /// environment tiles.
        /// </summary>
        List<GameObject> _environmentTilesList = new List<GameObject>();

        RectTransform _scrollViewRect;
        FlexibleGridLayout _scrollViewLayout;

        float _environmentTileSize = 276;

        Optional<ToggleGroup> _toggleGroup;
        /// <summary>
        /// GetComponent runs on first access only and the result is reused afterwards.
        /// </summary>
        ToggleGroup ToggleGroup
        {
            get
            {
                if (!_toggleGroup.HasValue)
                {
                    _toggleGroup = GetComponent<ToggleGroup>();
                }

                return _toggleGroup.Value;
            }
        }

        void Awake()
        {
            _scrollViewRect = _environmentListScrollview.GetComponent<RectTransform>();
            _scrollViewLayout = _environmentListScrollview.content.GetComponent<FlexibleGridLayout>();
        }

        public EnvironmentTile GetDefaultTile()
        {
            // Throws if the last load had no data, since _tiles is then empty.
            return _tiles[0];
        }

        public void LoadTilesFromData(ModelData[] data)
        {
            // Destroy is deferred to the end of the frame, so old children, placeholders included,
            // are still under content while the new tiles are added.
            ClearTileList();

            for (var i = 0; i < data.Length; i++)
            {
                var modelData = data[i];

                var tileObject =
                    Instantiate(
                        _environmentTilePrefab,
                        _environmentListScrollview.content
                    );

                var tile = tileObject.GetComponent<EnvironmentTile>();

                var texture = EchoCreate.images.GetTexture(modelData.modelContent.imageFileName);
                // A missing image falls back to the default thumbnail.
                var sprite = texture == null ? _defaultEnvironmentThumbnail : texture.TextureToSprite();

                tile.SetData(modelData);
                tile.SetThumbnail(sprite);

                tile.GetComponent<Toggle>().group = ToggleGroup;

                _environmentTilesList.Add(tileObject);
                _tiles.Add(tile);
            }

            // Short lists are padded up to fullListCount: with the default of 6, four models get
            // two placeholders. The early return skips the odd-count check, so five models get
            // one.
            if (data.Length < fullListCount)
            {
                LoadEmptyTiles(fullListCount - data.Length);
                return;
            }

            // If there are more tiles than 6, the grid automatically puts
            // one tile inside a new row, so this must be accounted for in
            // order to preserve the list with the 6 tile height.
            if (data.Length % 2 == 1)
            {
                // Seven models get one placeholder here, giving eight.
                LoadEmptyTiles(1);
            }
        }

        void ClearTileList()
        {
            foreach (Transform child in _environmentListScrollview.content)
            {
                Destroy(child.gameObject);
            }

            _environmentTilesList.Clear();
            _tiles.Clear();
        }

        void LoadEmptyTiles(int amount)
        {
            for (var i = 0; i < amount; i++)
            {
                GameObject gameObject =
                    Instantiate(
                        _emptyEnvironmentTilePrefab,
                        _environmentListScrollview.content
                    );

                _environmentTilesList.Add(gameObject);
            }

            CalculateScenarioTileSize();
        }

        void OnEnable()
        {
            CalculateScenarioTileSize();
        }

        void OnRectTransformDimensionsChange()
        {
            CalculateScenarioTileSize();
        }

        void CalculateScenarioTileSize()
        {
            // Does nothing until Awake has cached these references.
            if (_scrollViewRect == null || _scrollViewLayout == null) return;

            float scrollRectHeight = _scrollViewRect.rect.height;

            float spacing = _scrollViewLayout.spacing.y;
            int scrollViewLayoutColumns = _scrollViewLayout.columns;

            // Sizes rows so fullListCount tiles fill the view height. With 6 tiles, 2 columns, a
            // height of 900 and spacing of 12: 3 rows, 2 gaps, (900 - 24) / 3 = 292. columns must
            // be nonzero, as the integer division would throw.
            float rowCount = (fullListCount / scrollViewLayoutColumns) - 1;
            float spacingHeight = spacing * rowCount;

            _environmentTileSize = (scrollRectHeight - spacingHeight) / (fullListCount / scrollViewLayoutColumns);

            // Only the cell height changes; the layout's cell width is kept.
            _scrollViewLayout.cellSize = (new Vector2(_scrollViewLayout.cellSize.x, _environmentTileSize));
        }

        /// <summary>
        /// Attempts to retrieve the environment tile associated with a given model identifier.
        /// </summary>
        /// <param name="modelIdentifier">The unique identifier of the environment model to look up.</param>
        /// <returns>
        /// The matching <see cref="EnvironmentTile"/> if a model with the provided identifier exists;
        /// otherwise, <c>null</c>.
        /// </returns>
        public EnvironmentTile GetTileForModel(string modelIdentifier)
        {
            // Returns the first match; placeholders are never searched because they are not in
            // _tiles.
            foreach (EnvironmentTile tile in _tiles)
            {
                if (tile.Data.modelIdentifier == modelIdentifier)
                {
                    return tile;
                }
            }

            return null;
        }
    }
}
