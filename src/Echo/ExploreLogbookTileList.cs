/*
 * This rebuilds the logbook's tile list under one parent transform. It destroys every existing
 * child, sorts the entries newest first, and instantiates a tile for each entry. Each tile joins
 * this object's ToggleGroup and forwards its email click to this list's event. Finally it pads the
 * list with empty tiles up to _fullListCount.
 */
using Echo.Create.UI;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Echo
{
    public class ExploreLogbookTileList : MonoBehaviour
    {
        [SerializeField]
        private int _fullListCount = 10;

        [SerializeField]
        private GameObject _logbookTileObject;
        [SerializeField]
        private GameObject _emptyLogbookTileObject;

        [SerializeField]
        private Transform _logbookTileParent;

        private readonly List<GameObject> _logbookTileObjectsList = new List<GameObject>();
        private readonly List<GameObject> _emptyLogbookObjectsList = new List<GameObject>();
        private float scenarioTileSize = 136f;

        public event Action<LogbookListEntry> EmailButtonClicked;

        public void FillList(List<LogbookEntry> logbookEntries)
        {
            ClearList();
            CreateTiles(logbookEntries);
        }

        private void CreateTiles(List<LogbookEntry> entries)
        {
            // The sort is done in place, so the caller's list order changes too: ascending by
            // date, then reversed below, which gives newest first.
            entries.Sort((LogbookEntry a, LogbookEntry b) =>
            {
                return a.date.CompareTo(b.date);
            });

            entries.Reverse();

            foreach (LogbookEntry entry in entries)
            {
                GameObject logBookTileObject = Instantiate(_logbookTileObject, _logbookTileParent);

                _logbookTileObjectsList.Add(logBookTileObject);

                LogbookListEntry logbookListEntry = logBookTileObject.GetComponent<LogbookListEntry>();
                logbookListEntry.SetEntryData(entry);
                // All tiles share the ToggleGroup on this object, so their toggles act as one
                // group.
                logbookListEntry.toggle.group = GetComponent<ToggleGroup>();
                // This binds the delegate the event holds right now, so handlers must subscribe to
                // EmailButtonClicked before FillList runs; later subscribers are not reached
                // through this tile.
                logbookListEntry.EmailButtonClicked += EmailButtonClicked.Invoke;
            }

            // To ensure the list is always full, add empty entries until the list is full.
            for (int i = 0; i < _fullListCount - entries.Count; i++)
            {
                // Example: with _fullListCount 10 and 3 entries, 7 empty tiles are made with
                // indexes 0 to 6; with 10 or more entries, none are made.
                GameObject emptyLogbook = Instantiate(_emptyLogbookTileObject, _logbookTileParent);
                _emptyLogbookObjectsList.Add(emptyLogbook);
                // Passes both the real entry count and the empty tile's own index.
                emptyLogbook.GetComponent<EmptyLogbookListEntry>().SetStyleFromListIndex(entries.Count, i);
            }
        }

        private void ClearList()
        {
            // Only the bookkeeping lists are cleared here; the loop below destroys every child of
            // the parent, including ones not created by this list.
            _logbookTileObjectsList.Clear();
            _emptyLogbookObjectsList.Clear();

            for (int i = 0; i < _logbookTileParent.childCount; ++i)
            {
                // Destroy takes effect at the end of the frame, so childCount stays the same
                // during the loop and every child is reached.
                Destroy(_logbookTileParent.GetChild(i).gameObject);
            }
        }
    }
}
