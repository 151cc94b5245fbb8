/*
 * Serializable body of a scenario: metadata, player count, interactables, AI characters and
 * relations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Echo.Scenario
{
    [Serializable]
    public struct ScenarioContent
    {
        public ScenarioMetaData meta;
        
        public int players;
        public List<InteractableData> interactables;
        public List<AICharacterData> aiCharacters;
        public RelationData[] relations;
        
        /// <summary>
        /// Each list and the relations array is copied element by element through the element's
        /// DeepCopy. A null collection becomes an empty one in the copy, so users of the copy need
        /// not check for null.
        /// </summary>
        public ScenarioContent DeepCopy()
        {
            return new ScenarioContent
            {
                meta = meta,
                players = players,
                interactables = interactables == null
                    ? new List<InteractableData>()
                    : interactables.Select(interactable => interactable.DeepCopy()).ToList(),
                aiCharacters = aiCharacters == null
                    ? new List<AICharacterData>()
                    : aiCharacters.Select(character => character.DeepCopy()).ToList(),
                relations = relations == null
                    ? new RelationData[0]
                    : relations.Select(relation => relation.DeepCopy()).ToArray()
            };
        }
    }
}
