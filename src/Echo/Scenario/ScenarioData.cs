/*
 * Serializable scenario record holding identifiers, the update time, the publish flag and the
 * content. Its queries read the content to tell whether the scenario has interactables or AI
 * characters, whether it is conversational and whether a relation has a corrupted condition
 * layout. Two static properties build starting scenarios, and DeepCopy copies the whole record.
 */
using System;
using System.Collections.Generic;
using Echo.AI;
using Echo.Shared;
using UnityEngine;

namespace Echo.Scenario
{
    [Serializable]
    public struct ScenarioData
    {
        /// <summary>
        /// Reported through CheckContentValidity when a relation's condition layout is corrupted.
        /// </summary>
        public const int CORRUPTED_CONDITION_LAYOUT_CODE = 1001;
        
        public string scenarioIdentifier;
        public string modelIdentifier;
        public string lastUpdated;
        public bool published;
        public ScenarioContent scenarioContent;

        /// <summary>
        /// Checks only the identifier; the content is not inspected.
        /// </summary>
        public bool IsValid()
        {
            return !string.IsNullOrEmpty(scenarioIdentifier);
        }

        public bool IsWithoutInteractiveElements()
        {
            return !HasInteractables() && scenarioContent.aiCharacters.IsNullOrEmpty();
        }

        public bool HasInteractables()
        {
            return scenarioContent.interactables != null && scenarioContent.interactables.Count > 0;
        }

        public bool IsConversational()
        {
            // Exact, case-sensitive match on the interaction type string.
            return scenarioContent.meta.interactionType == "conversational";
        }
        
        /// <summary>
        /// Returns false with code 1001 at the first corrupted relation, and otherwise true with
        /// code -1. Null relations are treated as none.
        /// </summary>
        public bool CheckContentValidity(out int code)
        {
            code = -1;
            
            foreach (var relation in scenarioContent.relations ?? Array.Empty<RelationData>())
            {
                if (RelationUtility.HasCorruptedConditionLayout(relation))
                {
                    code = CORRUPTED_CONDITION_LAYOUT_CODE;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Gives the same answer as UsesAICharacters.
        /// </summary>
        public bool UsesAIContent()
        {
            return UsesAICharacters();
        }
        
        public bool UsesAICharacters()
        {
            if (scenarioContent.aiCharacters == null)
                return false;
            
            return scenarioContent.aiCharacters.Count > 0;
        }

        /// <summary>
        /// Types come out in the same order as the character list; a null or empty list gives an
        /// empty array.
        /// </summary>
        public AICharacterType[] GetAICharacterTypes()
        {
            if (scenarioContent.aiCharacters == null || scenarioContent.aiCharacters.Count == 0)
                return Array.Empty<AICharacterType>();
            
            AICharacterType[] types = new AICharacterType[scenarioContent.aiCharacters.Count];
            for (int i = 0; i < scenarioContent.aiCharacters.Count; i++)
                types[i] = scenarioContent.aiCharacters[i].characterContent.type;

            return types;
        }

        /// <summary>
        /// Builds a fresh conversational single-player scenario on each read. It gets a new
        /// identifier in Guid format "N" (32 hex digits, no hyphens), empty collections and auto
        /// start turned on.
        /// </summary>
        public static ScenarioData IndividualConversational
        {
            get
            {
                ScenarioData newData = new ScenarioData
                {
                    scenarioIdentifier = Guid.NewGuid().ToString("N"),
                    scenarioContent =
                    {
                        meta = new ScenarioMetaData
                        {
                            description = string.Empty,
                            introText = string.Empty,
                            spectatorLocation = string.Empty,
                            subscription = SubscriptionTier.INDIVIDUAL,
                            interactionType = "conversational",
                            usesAutoStart = true,
                        },
                        interactables = new List<InteractableData>(),
                        aiCharacters = new List<AICharacterData>(),
                        relations = Array.Empty<RelationData>(),
                        players = 1
                    }
                };

                return newData;
            }
        }
        
        /// <summary>
        /// Sets no identifier, so IsValid is false, and leaves the content collections null.
        /// HasInteractables and UsesAICharacters return false for it, and DeepCopy turns those
        /// collections into empty ones.
        /// </summary>
        public static ScenarioData Default
        {
            get
            {
                return new ScenarioData
                {
                    scenarioContent =
                    {
                        meta = new ScenarioMetaData
                        {
                            description = "Dit is een tekstvlak voor de omschrijving van het scenario.",
                            introText = "Je staat op het punt om een scenario te beleven!",
                            spectatorLocation = string.Empty,
                            interactionType = "interactable"
                        },
                        players = 1
                    }
                };
            }
        }
        
        /// <summary>
        /// Plain fields are assigned; the content goes through ScenarioContent.DeepCopy.
        /// </summary>
        public ScenarioData DeepCopy()
        {
            return new ScenarioData
            {
                scenarioIdentifier = scenarioIdentifier,
                modelIdentifier = modelIdentifier,
                lastUpdated = lastUpdated,
                published = published,
                scenarioContent = scenarioContent.DeepCopy()
            };
        }
    }
}
