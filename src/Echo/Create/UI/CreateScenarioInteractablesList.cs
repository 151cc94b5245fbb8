/*
 * Builds the scrollable list of interactable tiles for the scenario shown by the nearest parent
 * ICreateScenarioDisplay each time the component is enabled, and returns the tiles to a pool when
 * it is disabled. Enabling first writes each scenario interactable into its matching inherited
 * entry. A coroutine then draws tiles from the pool in batches and finally adds a filler tile when
 * the content does not overflow the viewport. Every interactable must have an entry with the same
 * identifier; otherwise an InvalidOperationException stops the setup. Pooled tiles stay under the
 * scroll content while inactive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Echo.Scenario;
using UnityEngine;
using UnityEngine.Pool;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Echo.Create.UI
{
    public class CreateScenarioInteractablesList : ScenarioInteractablesList
    {
        [Header("Interactables Scrollview")]
        [SerializeField] private GameObject _interactableTileObject;
        [SerializeField] private GameObject _emptyInteractableTileObject;
        [SerializeField] private ScrollRect _interactableScrollview;

        [SerializeField] private int fullListCount = 7;

        private IObjectPool<GameObject> _interactableTilePool;
        private GameObject _emptyInteractableEntry;

        private List<InteractableData> interactableListForScenario = new();
        private readonly List<InteractableTile> _tiles = new();

        private void Awake()
        {
            // The pool creates tiles under the scroll content, and on release it deactivates them
            // and moves them to the end; Object.Destroy disposes of any tile the pool drops.
            _interactableTilePool = new ObjectPool<GameObject>(
                CreateNewInteractableTile, ObjectPoolCallback.Enable, ReleaseInteractableTile, Object.Destroy
            );
        }

        private void OnEnable()
        {
            var scenarioDisplayComponent = GetComponentInParent<ICreateScenarioDisplay>();
            // The parent display must already hold an entry here, so SetInfo has to be called
            // before this object is enabled.
            interactableListForScenario = scenarioDisplayComponent.DisplayedEntry.data.scenarioContent.interactables;
            SetupInteractableTiles(interactableListForScenario);
        }

        private void OnDisable()
        {
            DestroyExistingInteractableTiles();
        }

        private void SetupInteractableTiles(List<InteractableData> interactableListForScenario)
        {
            // A null or empty list still gets a filler tile styled for index 0.
            if (interactableListForScenario == null || interactableListForScenario.Count == 0)
            {
                FillEmptyTiles(0);
                return;   
            }
            
            UpdateTileEntryDataWithInteractableList(interactableListForScenario);
            StartCoroutine(CreateInteractableTilesRoutine(interactableListForScenario));
        }

        private void UpdateTileEntryDataWithInteractableList(List<InteractableData> interactableListForScenario)
        {
            foreach (var listItem in interactableListForScenario)
            {
                var interactable = listItem;
                // Entries come from the base class, so a scenario interactable whose identifier is
                // not listed there throws before any tile is created.
                var entry = FindEntryByIdentifier(_entries, interactable.interactableIdentifier);
                if (entry == null)
                {
                    throw new InvalidOperationException("failed to find entry for " + interactable.interactableContent.title + ".");
                }
                entry.scenarioData = interactable;
            }
        }

        IEnumerator CreateInteractableTilesRoutine(List<InteractableData> interactableListForScenario)
        {
            foreach (var listItem in interactableListForScenario)
            {
                var interactable = listItem;
                var entry = FindEntryByIdentifier(_entries, interactable.interactableIdentifier);
                if (entry == null)
                {
                    throw new InvalidOperationException("failed to find entry for " + interactable.interactableContent.title + ".");
                }
                var tile = _interactableTilePool.Get().GetComponent<InteractableTile>();
                tile.SetTileData(entry);
                _tiles.Add(tile);

                // The routine yields a frame after every 15 tiles; with 40 interactables it pauses
                // after tiles 15 and 30 and then once more at the end.
                if (_tiles.Count % 15 == 0)
                {
                    yield return null;
                }
            }
            // The extra frame passes before the scroll content height is measured for the filler.
            yield return null;
            FillEmptyTiles(interactableListForScenario.Count);
        }

        private void FillEmptyTiles(int interactableCount)
        {
            var scrollContent = _interactableScrollview.content;
            var scrollView = _interactableScrollview.viewport;

            // Content of 1 unit or less counts as empty and is replaced by the viewport height.
            // For example, with a 600 viewport, content of 0 gives 0 space and still adds a
            // filler, content of 400 gives 200, and content of 800 gives -200 and adds none.
            var isScrollContentEmpty = scrollContent.rect.height <= 1;
            var useScrollContent = !isScrollContentEmpty;

            var contentHeight = useScrollContent ? scrollContent.rect.height : scrollView.rect.height;
            var emptySpace = scrollView.rect.height - contentHeight;

            if (emptySpace < 0)
            {
                return;
            }

            _emptyInteractableEntry = Instantiate(_emptyInteractableTileObject, _interactableScrollview.content);
            // The filler's style is chosen from the number of real tiles before it.
            _emptyInteractableEntry.GetComponent<EmptyInteractableTile>().SetStyleFromListIndex(interactableCount);
        }

        private void DestroyExistingInteractableTiles()
        {
            foreach (var tile in _tiles)
            {
                // Tiles go back to the pool instead of being destroyed, so the next enable can
                // reuse them.
                _interactableTilePool.Release(tile.gameObject);
            }
            _tiles.Clear();
            
            if (_emptyInteractableEntry != null)
            {
                Destroy(_emptyInteractableEntry);
            }
        }

        private GameObject CreateNewInteractableTile()
        {
            return Instantiate(_interactableTileObject, _interactableScrollview.content);
        }

        private void ReleaseInteractableTile(GameObject tile)
        {
            tile.SetActive(false);

            // Moving a released tile to the last child index gathers inactive tiles after the
            // active ones in the content.
            var length = _interactableScrollview.content.childCount - 1;
            tile.transform.SetSiblingIndex(length);
        }
    }
}
