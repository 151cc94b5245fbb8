/*
 * Keeps the working state of a scenario being edited as two parallel groups of lists. The first
 * group holds runtime scenario content: interactables, AI characters and relations. The second
 * holds editor creation content: node positions, relation links, relation creation entries, and
 * per-parameter progress type and wildcard settings. Initialize fills every list from a
 * ScenarioData and ScenarioCreationData pair; the Add, Remove and Update methods then change
 * entries found by identifier, logging an error and doing nothing when the target is missing or an
 * add would duplicate it. Build packs the current state back into a new pair, and most mutators
 * raise the shared HasChanges flag.
 */
using System;
using System.Collections.Generic;
using Echo.AI;
using Echo.Scenario;
using Echo.Shared;
using UnityEngine;

namespace Echo.Create.UI
{
    /// <summary>
    /// Scenario entries and creation entries are linked only by shared identifier strings, and no
    /// method here changes both sides at once, so keeping them in step is left to the caller.
    /// Initialize must run before the other members, because the lists are first assigned there and
    /// the lookups dereference them without null checks.
    /// </summary>
    public class CreateScenarioBuilder
    {
        /// <summary>
        /// Raised by the mutators and cleared only by Clear or an explicit SetHasChanges(false);
        /// nothing in this class reads it.
        /// </summary>
        public bool HasChanges { get; private set; }

        /// <summary>
        /// Taken from the loaded scenario and written to both halves of the Build result; no method
        /// here edits it.
        /// </summary>
        private string _scenarioIdentifier;
        /// <summary>
        /// Passed through unchanged from Initialize into the ScenarioData half of Build.
        /// </summary>
        private string _modelIdentifier;
        /// <summary>
        /// Scenario metadata, carried through unchanged; only Clear alters it, by resetting it to
        /// default.
        /// </summary>
        private ScenarioMetaData _metaData;
        /// <summary>
        /// Forced to 1 by Initialize whatever the loaded scenario held, reset to 0 by Clear, and
        /// written out as ScenarioContent.players by Build.
        /// </summary>
        private int _players;
        /// <summary>
        /// Runtime interactables, looked up by interactableIdentifier; the parameter values edited
        /// through the Update*Value methods live here.
        /// </summary>
        private List<InteractableData> _interactableData;
        /// <summary>
        /// Runtime AI characters, keyed by characterIdentifier; the name, voice, personality and
        /// backstory updates rewrite these entries.
        /// </summary>
        private List<AICharacterData> _aiCharacterData;
        /// <summary>
        /// Runtime relations; entries may share relationIdentifier and ownerIdentifier, so some
        /// methods address them by position or by ordinal.
        /// </summary>
        private List<RelationData> _relationData;
        /// <summary>
        /// Editor-side interactable nodes, keyed by interactableIdentifier and holding the node
        /// position plus each parameter's progress type and wildcard configuration.
        /// </summary>
        private List<InteractableCreationData> _interactableCreationData;
        /// <summary>
        /// Relation link nodes, stored and looked up under the spider names of the creation format
        /// (spiders, spiderIdentifier, spiderContent); they have no runtime counterpart.
        /// </summary>
        private List<RelationLinkCreationData> _relationLinkCreationData;
        /// <summary>
        /// Editor-side AI character nodes, holding only the position string set by the Add and
        /// node-position methods.
        /// </summary>
        private List<AICharacterCreationData> _aiCharacterCreationData;
        /// <summary>
        /// Editor-side relations, identified by their parent and child identifiers rather than by
        /// an identifier of their own.
        /// </summary>
        private List<RelationCreationData> _relationCreationData;

        /// <summary>
        /// Null-conditional so it reports 0 before Initialize has assigned the list.
        /// </summary>
        public int AICharacterCount => _aiCharacterData?.Count ?? 0;

        /// <summary>
        /// Dereferences both arguments and their scenarioContent without checks, and obtains each
        /// list field through GetEmptyOrDuplicateList on the matching source collection.
        /// </summary>
        public void Initialize(ScenarioData scenarioData, ScenarioCreationData creationData)
        {
            _scenarioIdentifier = scenarioData.scenarioIdentifier;
            _modelIdentifier = scenarioData.modelIdentifier;
            _metaData = scenarioData.scenarioContent.meta;
            // The player count is not read from scenarioData; every initialized builder starts
            // with one player.
            _players = 1;
            _interactableData = scenarioData.scenarioContent.interactables.GetEmptyOrDuplicateList();
            _aiCharacterData = scenarioData.scenarioContent.aiCharacters.GetEmptyOrDuplicateList();
            _relationData = scenarioData.scenarioContent.relations.GetEmptyOrDuplicateList();

            // Creation lists come from the second argument; their identifiers are not checked
            // against the scenario lists filled above.
            _interactableCreationData = creationData.scenarioContent.interactables.GetEmptyOrDuplicateList();
            _relationLinkCreationData = creationData.scenarioContent.spiders.GetEmptyOrDuplicateList();
            _relationCreationData = creationData.scenarioContent.relations.GetEmptyOrDuplicateList();
            _aiCharacterCreationData = creationData.scenarioContent.aiCharacters.GetEmptyOrDuplicateList();
        }

        /// <summary>
        /// Returns the first entry whose identifier matches; on a miss it logs and returns default,
        /// which is null for a reference type, so test HasInteractable first when absence is
        /// possible.
        /// </summary>
        public InteractableData GetInteractable(string interactableIdentifier)
        {
            var index = _interactableData.FindIndex(data => data.interactableIdentifier == interactableIdentifier);

            if (index == -1)
            {
                Debug.LogError($"Missing interactable with id {interactableIdentifier} in scenario.");
                return default;
            }

            return _interactableData[index];
        }

        /// <summary>
        /// Same first-match lookup as GetInteractable over the AI character list, with default on a
        /// miss.
        /// </summary>
        public AICharacterData GetAICharacter(string characterIdentifier)
        {
            var index = _aiCharacterData.FindIndex(data => data.characterIdentifier == characterIdentifier);

            if (index == -1)
            {
                Debug.LogError($"Missing AI character with id {characterIdentifier} in scenario.");
                return default;
            }

            return _aiCharacterData[index];
        }

        /// <summary>
        /// Searches the creation-side link list by spiderIdentifier, since relation links exist
        /// only there.
        /// </summary>
        public RelationLinkCreationData GetRelationLink(string relationLinkIdentifier)
        {
            var index = _relationLinkCreationData.FindIndex(data => data.spiderIdentifier == relationLinkIdentifier);

            if (index == -1)
            {
                Debug.LogError($"Missing relation link with id {relationLinkIdentifier} in scenario.");
                return default;
            }

            return _relationLinkCreationData[index];
        }

        /// <summary>
        /// Reads from the creation data, not the scenario data, in two steps: find the interactable
        /// by identifier, then its parameter by title, taking the first match each time.
        /// </summary>
        public ParameterProgressType GetParameterProgressType(string interactableIdentifier, string parameterTitle)
        {
            var index = _interactableCreationData.FindIndex(data => data.interactableIdentifier == interactableIdentifier);

            if (index == -1)
            {
                Debug.LogError($"Missing interactable with id {interactableIdentifier} in scenario.");
                // Both miss cases log and fall back to ENDING_VALUE_WITH_DURATION instead of
                // returning default.
                return ParameterProgressType.ENDING_VALUE_WITH_DURATION;
            }

            var content = _interactableCreationData[index].interactableContent;
            var parameterIndex = content.parameters.FindIndex(parameter => parameter.title == parameterTitle);

            if (parameterIndex == -1)
            {
                Debug.LogError($"Missing parameter {parameterTitle} in interactable with id {interactableIdentifier}.");
                return ParameterProgressType.ENDING_VALUE_WITH_DURATION;
            }

            // The value is stored as an int, so it is cast back here; UpdateProgressType performs
            // the reverse cast. An int-to-enum cast does not check that a member with that value
            // exists.
            return (ParameterProgressType)content.parameters[parameterIndex].progressType;
        }

        /// <summary>
        /// Same two-step lookup as GetParameterProgressType, but both miss cases return default
        /// rather than a fixed fallback.
        /// </summary>
        public ParameterWildcardConfiguration GetParameterWildcardConfiguration(string interactableIdentifier, string parameterTitle)
        {
            var index = _interactableCreationData.FindIndex(data => data.interactableIdentifier == interactableIdentifier);

            if (index == -1)
            {
                Debug.LogError($"Missing interactable with id {interactableIdentifier} in scenario.");
                return default;
            }

            var content = _interactableCreationData[index].interactableContent;
            var parameterIndex = content.parameters.FindIndex(parameter => parameter.title == parameterTitle);

            if (parameterIndex == -1)
            {
                Debug.LogError($"Missing parameter {parameterTitle} in interactable with id {interactableIdentifier}.");
                return default;
            }

            return content.parameters[parameterIndex].wildcardConfiguration;
        }

        /// <summary>
        /// ToArray creates a new array, so resizing or reassigning its slots leaves the builder's
        /// list unchanged; elements are shared only if the type is a reference type.
        /// </summary>
        public RelationCreationData[] GetRelationCreationData()
        {
            return _relationCreationData.ToArray();
        }

        /// <summary>
        /// Collects, in list order, every entry that has identifier as its parent or its child. An
        /// entry whose parent and child are both identifier appears once, because both tests sit in
        /// one condition inside a single pass.
        /// </summary>
        public RelationCreationData[] GetRelationCreationData(string identifier)
        {
            // Returns the cached empty array early; the loop below would also yield an empty
            // array.
            if (_relationCreationData.Count == 0)
                return Array.Empty<RelationCreationData>();

            List<RelationCreationData> creationDataList = new List<RelationCreationData>();
            foreach (var relationData in _relationCreationData)
            {
                if (relationData.parentIdentifier == identifier || relationData.childIdentifier == identifier)
                    creationDataList.Add(relationData);
            }
            return creationDataList.ToArray();
        }

        /// <summary>
        /// Parent-only variant: with entries A→B and B→C, asking for B returns just B→C, whereas
        /// GetRelationCreationData("B") returns both.
        /// </summary>
        public RelationCreationData[] GetRelationCreationDataForParent(string parentInteractableIdentifier)
        {
            if (_relationCreationData.Count == 0)
                return Array.Empty<RelationCreationData>();

            List<RelationCreationData> creationDataList = new List<RelationCreationData>();
            foreach (var relationData in _relationCreationData)
            {
                if (relationData.parentIdentifier == parentInteractableIdentifier)
                    creationDataList.Add(relationData);
            }
            return creationDataList.ToArray();
        }

        /// <summary>
        /// Snapshot of all runtime relations in list order; positions in it match the indices
        /// RemoveRelation expects until the list changes.
        /// </summary>
        public RelationData[] GetRelationData()
        {
            return _relationData.ToArray();
        }

        /// <summary>
        /// Filters on ownerIdentifier alone; an empty list or an unknown owner both produce an
        /// empty array.
        /// </summary>
        public RelationData[] GetRelationData(string ownerIdentifier)
        {
            var relationList = new List<RelationData>();
            foreach (var t in _relationData)
            {
                if (t.ownerIdentifier == ownerIdentifier)
                    relationList.Add(t);
            }
            return relationList.ToArray();
        }

        /// <summary>
        /// Scans only the scenario list, so an interactable can be present here without a creation
        /// node, and the reverse.
        /// </summary>
        public bool HasInteractable(string interactableIdentifier)
        {
            foreach (var interactable in _interactableData)
            {
                if (interactable.interactableIdentifier == interactableIdentifier)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Linear scan of the runtime character list by identifier, used as the duplicate guard in
        /// AddAICharacter.
        /// </summary>
        public bool HasAICharacter(string characterIdentifier)
        {
            foreach (var character in _aiCharacterData)
            {
                if (character.characterIdentifier == characterIdentifier)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Checks the creation list only and serves as the duplicate guard for
        /// AddInteractableCreationData.
        /// </summary>
        public bool HasInteractableCreationData(string interactableIdentifier)
        {
            foreach (var interactableCreationData in _interactableCreationData)
            {
                if (interactableCreationData.interactableIdentifier == interactableIdentifier)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Duplicate guard for AddAICharacterCreationData, keyed by characterIdentifier.
        /// </summary>
        public bool HasCharacterCreationData(string characterIdentifier)
        {
            foreach (var characterCreationData in _aiCharacterCreationData)
            {
                if (characterCreationData.characterIdentifier == characterIdentifier)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Two entries count as equal when both parent and child match; direction matters, so A→B
        /// and B→A are distinct. Other fields of creationData are ignored.
        /// </summary>
        public bool HasRelationCreationData(RelationCreationData creationData)
        {
            foreach (var relationCreationData in _relationCreationData)
            {
                if (relationCreationData.parentIdentifier == creationData.parentIdentifier &&
                    relationCreationData.childIdentifier == creationData.childIdentifier)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a scenario-side interactable from a template and appends it; the template itself
        /// is not stored.
        /// </summary>
        public void AddInteractable(InteractableData defaultInteractableData)
        {
            var interactableIdentifier = defaultInteractableData.interactableIdentifier;

            // Duplicates are rejected by identifier, although the log message names the template's
            // title.
            if (HasInteractable(interactableIdentifier))
            {
                Debug.LogError($"Tried to add interactable {defaultInteractableData.interactableContent.title} to scenario twice.");
                return;
            }

            // The entry comes from InteractableData.CreateScenarioData, and each template
            // parameter is then converted by ParameterData.CreateScenarioData and appended in
            // template order.
            var scenarioData = InteractableData.CreateScenarioData(defaultInteractableData);

            // Because order follows the template, title lookups in the update methods find the
            // first parameter with a given title.
            foreach (var parameter in defaultInteractableData.interactableContent.parameters)
            {
                var newParameter = ParameterData.CreateScenarioData(parameter);

                scenarioData.interactableContent.parameters.Add(newParameter);
            }

            _interactableData.Add(scenarioData);

            SetHasChanges(true);
        }

        /// <summary>
        /// Removes only the first matching entry and leaves its creation node and its relations in
        /// place; RemoveInteractableCreationData and RemoveInteractableRelations handle those.
        /// </summary>
        public void RemoveInteractable(string interactableIdentifier)
        {
            var index = _interactableData.FindIndex(data => data.interactableIdentifier == interactableIdentifier);

            if (index == -1)
            {
                Debug.LogError($"Missing interactable with id {interactableIdentifier} in scenario.");
                return;
            }

            _interactableData.RemoveAt(index);

            SetHasChanges(true);
        }

        /// <summary>
        /// Adds the editor node for an interactable: its identifier and default creation content
        /// that InteractableCreationContent.CreateDefault builds from the position string and the
        /// template's parameters.
        /// </summary>
        public void AddInteractableCreationData(InteractableData defaultInteractableData, Vector2 anchoredPosition)
        {
            var interactableIdentifier = defaultInteractableData.interactableIdentifier;

            if (HasInteractableCreationData(interactableIdentifier))
            {
                Debug.LogError($"Tried to add interactable creation data with id {interactableIdentifier} to scenario twice.");
                return;
            }

            // Node positions are stored as strings from Vector2ToString; every node-position
            // update in this class uses the same conversion.
            var nodePosition = anchoredPosition.Vector2ToString();
            var parameters = defaultInteractableData.interactableContent.parameters;

            var newCreationData = new InteractableCreationData
            {
                interactableIdentifier = interactableIdentifier,
                interactableContent = InteractableCreationContent.CreateDefault(nodePosition, parameters)
            };

            _interactableCreationData.Add(newCreationData);

            SetHasChanges(true);
        }

        /// <summary>
        /// Removes the first creation node with the identifier; the scenario-side interactable is
        /// untouched.
        /// </summary>
        public void RemoveInteractableCreationData(string interactableIdentifier)
        {
            var index = _interactableCreationData.FindIndex(data => data.interactableIdentifier == interactableIdentifier);

            if (index == -1)
            {
                Debug.LogError($"Missing interactable creation data with id {interactableIdentifier} in scenario.");
                return;
            }

            _interactableCreationData.RemoveAt(index);

            SetHasChanges(true);
        }

        /// <summary>
        /// Identity comes from createData.characterIdentifier, and the voice is passed to
        /// ToCharacterData, which builds the stored entry.
        /// </summary>
        public void AddAICharacter(AICharacterCreateData createData, AICharacterVoice voice)
        {
            var characterIdentifier = createData.characterIdentifier;

            if (HasAICharacter(characterIdentifier))
            {
                Debug.LogError($"Tried to add AI character type {createData.characterType} to scenario twice.");
                return;
            }

            // The check above uses the same identifier that ToCharacterData receives through
            // createData, so the stored entry is expected to carry it.
            var scenarioData = createData.ToCharacterData(voice);

            _aiCharacterData.Add(scenarioData);

            SetHasChanges(true);
        }

        public void RemoveAICharacter(string characterIdentifier)
        {
            var index = _aiCharacterData.FindIndex(data => data.characterIdentifier == characterIdentifier);

            if (index == -1)
            {
                Debug.LogError($"Missing AI character with id {characterIdentifier} in scenario.");
                return;
            }

            _aiCharacterData.RemoveAt(index);

            SetHasChanges(true);
        }

        /// <summary>
        /// The new creation content sets only the node position; all its other fields keep their
        /// defaults.
        /// </summary>
        public void AddAICharacterCreationData(AICharacterCreateData data, Vector2 anchoredPosition)
        {
            var identifier = data.characterIdentifier;

            if (HasCharacterCreationData(identifier))
            {
                Debug.LogError($"Tried to add AI character creation data of type {data.characterType} to scenario twice.");
                return;
            }

            // Converted with the same Vector2ToString call the node-position updates use.
            var nodePosition = anchoredPosition.Vector2ToString();

            var newCreationData = new AICharacterCreationData
            {
                characterIdentifier = identifier,
                characterContent = new AICharacterCreationContent
                {
                    nodePosition = nodePosition
                }
            };

            _aiCharacterCreationData.Add(newCreationData);

            SetHasChanges(true);
        }

        public void RemoveAICharacterCreationData(string characterIdentifier)
        {
            var index = _aiCharacterCreationData.FindIndex(data => data.characterIdentifier == characterIdentifier);

            if (index == -1)
            {
                Debug.LogError($"Missing AI character creation data with id {characterIdentifier} in scenario.");
                return;
            }

            _aiCharacterCreationData.RemoveAt(index);

            SetHasChanges(true);
        }

        /// <summary>
        /// Appends a relation link node holding the link's title and its position string; relation
        /// links exist only in the creation data.
        /// </summary>
        public void AddSpiderCreationData(RelationLinkCreateData data, Vector2 anchoredPosition)
        {
            var nodePosition = anchoredPosition.Vector2ToString();

            _relationLinkCreationData.Add(new RelationLinkCreationData
            {
                spiderIdentifier = data.spiderIdentifier,
                spiderContent = new RelationLinkCreationContent
                {
                    title = data.title,
                    nodePosition = nodePosition
                }
            });

            SetHasChanges(true);
        }

        /// <summary>
        /// Removes the first link node with the identifier; relation creation entries are not
        /// touched.
        /// </summary>
        public void RemoveSpiderCreationData(string spiderIdentifier)
        {
            var index = _relationLinkCreationData.FindIndex(data => data.spiderIdentifier == spiderIdentifier);

            if (index == -1)
            {
                Debug.LogError($"Missing spider creation data with id {spiderIdentifier} in scenario.");
                return;
            }

            _relationLinkCreationData.RemoveAt(index);

            SetHasChanges(true);
        }

        /// <summary>
        /// Rejects an entry whose parent-child pair is already stored and otherwise appends the
        /// given value as it is.
        /// </summary>
        public void AddRelationCreationData(RelationCreationData creationData)
        {
            if (HasRelationCreationData(creationData))
            {
                Debug.LogError($"Tried to add relation creation data with parent id {creationData.parentIdentifier} to scenario twice.");
                return;
            }

            _relationCreationData.Add(creationData);

            SetHasChanges(true);
        }

        /// <summary>
        /// Removes the first entry matching both parent and child exactly; the reversed pair does
        /// not match.
        /// </summary>
        public void RemoveRelationCreationData(string parentInteractableIdentifier, string childInteractableIdentifier)
        {
            // Returns the position of the first entry with this exact parent and child, or -1 as
            // the not-found signal checked below.
            int FindIndex()
            {
                for (var i = 0; i < _relationCreationData.Count; i++)
                {
                    var creationData = _relationCreationData[i];
                    if (creationData.parentIdentifier == parentInteractableIdentifier && creationData.childIdentifier == childInteractableIdentifier)
                        return i;
                }

                return -1;
            }

            var index = FindIndex();

            if (index == -1)
            {
                Debug.LogError($"Missing relation creation data with parent id {parentInteractableIdentifier} in scenario.");
                return;
            }

            _relationCreationData.RemoveAt(index);

            SetHasChanges(true);
        }

        /// <summary>
        /// Appends with no duplicate check. Several relations may therefore share
        /// relationIdentifier and ownerIdentifier, which is why UpdateRelation picks among them by
        /// ordinal.
        /// </summary>
        public void AddRelation(RelationData relationData)
        {
            _relationData.Add(relationData);

            SetHasChanges(true);
        }

        /// <summary>
        /// Deletes every runtime relation for which ScenarioUtility.IsInteractablePartOfRelation
        /// reports the identifier, and raises HasChanges even when nothing matched.
        /// </summary>
        public void RemoveInteractableRelations(string interactableIdentifier)
        {
            // Walks backwards so RemoveAt only shifts entries already visited. Example: with
            // matches at 1 and 2, going down removes 2 and then 1; going up would remove 1, move
            // the other match into slot 1, and then step past it.
            for (var i = _relationData.Count - 1; i >= 0; i--)
            {
                if (ScenarioUtility.IsInteractablePartOfRelation(_relationData[i], interactableIdentifier))
                    _relationData.RemoveAt(i);
            }

            SetHasChanges(true);
        }

        /// <summary>
        /// Same backward removal keyed on ownerIdentifier; the flag is raised even if no relation
        /// had that owner.
        /// </summary>
        public void RemoveOwnedRelations(string ownerIdentifier)
        {
            for (var i = _relationData.Count - 1; i >= 0; i--)
            {
                if (_relationData[i].ownerIdentifier == ownerIdentifier)
                    _relationData.RemoveAt(i);
            }

            SetHasChanges(true);
        }

        /// <summary>
        /// Removes by position. When index is outside 0..Count-1 it logs and returns false without
        /// raising the flag; with an empty list every index fails.
        /// </summary>
        public bool RemoveRelation(int index)
        {
            if (index < 0 || index >= _relationData.Count)
            {
                Debug.LogError($"Tried to remove relation at index {index} but it is out of bounds.");
                return false;
            }

            _relationData.RemoveAt(index);

            SetHasChanges(true);

            return true;
        }

        /// <summary>
        /// Only the template's identifier drives the lookup, and its title appears in the logs. The
        /// interactable is found by identifier, the parameter by title, and fieldName and value are
        /// passed to that parameter's SetFieldValue.
        /// </summary>
        public void UpdateStartOrEndValue<T>(InteractableData defaultInteractableData, string parameterTitle, string fieldName, T value)
        {
            var interactableIdentifier = defaultInteractableData.interactableIdentifier;

            var index = _interactableData.FindIndex(data => data.interactableIdentifier == interactableIdentifier);

            if (index == -1)
            {
                Debug.LogError($"Missing interactable {defaultInteractableData.interactableContent.title} in scenario.");
                return;
            }

            var data = _interactableData[index];
            var parameterIndex = data.interactableContent.parameters.FindIndex(parameter => parameter.title == parameterTitle);

            if (parameterIndex == -1)
            {
                Debug.LogError($"Missing parameter {parameterTitle} in interactable {defaultInteractableData.interactableContent.title}.");
                return;
            }

            data.interactableContent.parameters[parameterIndex].SetFieldValue(fieldName, value);

            SetHasChanges(true);
        }

        /// <summary>
        /// Duration, speed and delay are routed through UpdateDecimalFieldValue with fixed
        /// field-name strings, which must match what SetFieldValue accepts.
        /// </summary>
        public void UpdateDuration(InteractableData defaultInteractableData, string parameterTitle, decimal duration)
        {
            UpdateDecimalFieldValue(defaultInteractableData, parameterTitle, "duration", duration);
        }

        /// <summary>
        /// Same path as UpdateDuration, with the field name "speed".
        /// </summary>
        public void UpdateSpeed(InteractableData defaultInteractableData, string parameterTitle, decimal speed)
        {
            UpdateDecimalFieldValue(defaultInteractableData, parameterTitle, "speed", speed);
        }

        /// <summary>
        /// Same path as UpdateDuration, with the field name "delay".
        /// </summary>
        public void UpdateDelay(InteractableData defaultInteractableData, string parameterTitle, decimal delay)
        {
            UpdateDecimalFieldValue(defaultInteractableData, parameterTitle, "delay", delay);
        }

        /// <summary>
        /// Each character update reads the entry, reads its characterContent, changes one field,
        /// assigns the content to the entry and stores the entry at its index. Both assignments are
        /// needed for the change to persist if the entry or its content is a value type.
        /// </summary>
        public void UpdateAICharacterName(string characterIdentifier, string name)
        {
            var index = _aiCharacterData.FindIndex(data => data.characterIdentifier == characterIdentifier);

            if (index == -1)
            {
                Debug.LogError($"Missing AI character with id {characterIdentifier} in scenario.");
                return;
            }

            // Works on local copies; nothing below touches the list until the final write-back.
            var data = _aiCharacterData[index];
            var content = data.characterContent;

            content.name = name;
            data.characterContent = content;

            // The index is still valid here, because nothing between the lookup and this write
            // changes the list.
            _aiCharacterData[index] = data;

            SetHasChanges(true);
        }

        /// <summary>
        /// Same lookup and write-back sequence as UpdateAICharacterName, applied to the voice
        /// fields.
        /// </summary>
        public void UpdateAICharacterVoice(string characterIdentifier, AICharacterVoice voice)
        {
            var index = _aiCharacterData.FindIndex(data => data.characterIdentifier == characterIdentifier);

            if (index == -1)
            {
                Debug.LogError($"Missing AI character with id {characterIdentifier} in scenario.");
                return;
            }

            var data = _aiCharacterData[index];
            var content = data.characterContent;

            // Only the voice's identifier and language are stored on the character content.
            content.voiceIdentifier = voice.voiceIdentifier;
            content.language = voice.language;
            data.characterContent = content;

            _aiCharacterData[index] = data;

            SetHasChanges(true);
        }

        /// <summary>
        /// Replaces the whole personality value, using the same copy-and-store-back sequence.
        /// </summary>
        public void UpdateAICharacterPersonality(string characterIdentifier, AICharacterPersonality personality)
        {
            var index = _aiCharacterData.FindIndex(data => data.characterIdentifier == characterIdentifier);

            if (index == -1)
            {
                Debug.LogError($"Missing AI character with id {characterIdentifier} in scenario.");
                return;
            }

            var data = _aiCharacterData[index];
            var content = data.characterContent;

            content.personality = personality;
            data.characterContent = content;

            _aiCharacterData[index] = data;

            SetHasChanges(true);
        }

        /// <summary>
        /// Replaces the backstory string, using the same copy-and-store-back sequence as the other
        /// character updates.
        /// </summary>
        public void UpdateAICharacterBackstory(string characterIdentifier, string backstory)
        {
            var index = _aiCharacterData.FindIndex(data => data.characterIdentifier == characterIdentifier);

            if (index == -1)
            {
                Debug.LogError($"Missing AI character with id {characterIdentifier} in scenario.");
                return;
            }

            var data = _aiCharacterData[index];
            var content = data.characterContent;

            content.backstory = backstory;
            data.characterContent = content;

            _aiCharacterData[index] = data;

            SetHasChanges(true);
        }

        /// <summary>
        /// Changes only the creation-side title, since links have no scenario-side entry to keep in
        /// step.
        /// </summary>
        public void UpdateRelationLinkName(string relationLinkIdentifier, string newName)
        {
            var index = _relationLinkCreationData.FindIndex(data => data.spiderIdentifier == relationLinkIdentifier);

            if (index == -1)
            {
                Debug.LogError($"Missing relation link with id {relationLinkIdentifier} in scenario.");
                return;
            }

            var data = _relationLinkCreationData[index];
            var content = data.spiderContent;

            content.title = newName;
            data.spiderContent = content;

            _relationLinkCreationData[index] = data;

            SetHasChanges(true);
        }

        /// <summary>
        /// Dispatches on the entry's runtime type to the matching node list, using its Identifier
        /// as the key.
        /// </summary>
        public void UpdateNodePosition(CreateDataEntry data, Vector2 anchoredPosition)
        {
            // An entry of any other type matches no case, so the call does nothing, logs nothing
            // and leaves HasChanges unchanged.
            switch (data)
            {
                case InteractableCreateDataEntry _:
                    UpdateInteractableNodePosition(data.Identifier, anchoredPosition);
                    break;
                case RelationLinkDataEntry _:
                    UpdateRelationLinkNodePosition(data.Identifier, anchoredPosition);
                    break;
                case AICharacterCreateDataEntry _:
                    UpdateAICharacterNodePosition(data.Identifier, anchoredPosition);
                    break;
            }
        }

        /// <summary>
        /// Rewrites an interactable node's position string using the same copy-and-store-back
        /// sequence as the character updates.
        /// </summary>
        private void UpdateInteractableNodePosition(string interactableIdentifier, Vector2 anchoredPosition)
        {
            var index = _interactableCreationData.FindIndex(data => data.interactableIdentifier == interactableIdentifier);

            if (index == -1)
            {
                Debug.LogError($"Missing interactable with id {interactableIdentifier} in scenario.");
                return;
            }

            var data = _interactableCreationData[index];
            var content = data.interactableContent;

            content.nodePosition = anchoredPosition.Vector2ToString();
            data.interactableContent = content;

            _interactableCreationData[index] = data;

            SetHasChanges(true);
        }

        /// <summary>
        /// Updates a link node's position string through a copy of spiderContent that is stored
        /// back at the same index.
        /// </summary>
        private void UpdateRelationLinkNodePosition(string relationLinkIdentifier, Vector2 anchoredPosition)
        {
            var index = _relationLinkCreationData.FindIndex(data => data.spiderIdentifier == relationLinkIdentifier);

            if (index == -1)
            {
                Debug.LogError($"Missing relation link with id {relationLinkIdentifier} in scenario.");
                return;
            }

            var data = _relationLinkCreationData[index];
            var content = data.spiderContent;

            content.nodePosition = anchoredPosition.Vector2ToString();
            data.spiderContent = content;

            _relationLinkCreationData[index] = data;
        }

        /// <summary>
        /// Updates a character node's position string, looked up by characterIdentifier in the
        /// creation list.
        /// </summary>
        private void UpdateAICharacterNodePosition(string characterIdentifier, Vector2 anchoredPosition)
        {
            var index = _aiCharacterCreationData.FindIndex(data => data.characterIdentifier == characterIdentifier);

            if (index == -1)
            {
                Debug.LogError($"Missing AI character with id {characterIdentifier} in scenario.");
                return;
            }

            var data = _aiCharacterCreationData[index];
            var content = data.characterContent;

            content.nodePosition = anchoredPosition.Vector2ToString();
            data.characterContent = content;

            _aiCharacterCreationData[index] = data;
        }

        /// <summary>
        /// Stores the enum as an int on the named parameter of an interactable's creation content,
        /// where GetParameterProgressType reads it back.
        /// </summary>
        public void UpdateProgressType(string interactableIdentifier, string parameterTitle, ParameterProgressType type)
        {
            var index = _interactableCreationData.FindIndex(data => data.interactableIdentifier == interactableIdentifier);

            if (index == -1)
            {
                Debug.LogError($"Missing interactable with id {interactableIdentifier} in scenario.");
                return;
            }

            var data = _interactableCreationData[index];
            var interactableContent = data.interactableContent;
            var parameterIndex = interactableContent.parameters.FindIndex(parameter => parameter.title == parameterTitle);

            if (parameterIndex == -1)
            {
                Debug.LogError($"Missing parameter {parameterTitle} in interactable {interactableIdentifier}.");
                return;
            }

            var parameter = interactableContent.parameters[parameterIndex];

            // The changed copy is assigned back into the parameters list, and data is then stored
            // at its index, so the change survives if either holds value types.
            parameter.progressType = (int)type;
            interactableContent.parameters[parameterIndex] = parameter;
            _interactableCreationData[index] = data;

            SetHasChanges(true);
        }

        /// <summary>
        /// Same lookup and write-back as UpdateProgressType, replacing the configuration that
        /// GetParameterWildcardConfiguration returns.
        /// </summary>
        public void UpdateWildcardConfiguration(string interactableIdentifier, string parameterTitle, ParameterWildcardConfiguration configuration)
        {
            var index = _interactableCreationData.FindIndex(data => data.interactableIdentifier == interactableIdentifier);

            if (index == -1)
            {
                Debug.LogError($"Missing interactable with id {interactableIdentifier} in scenario.");
                return;
            }

            var data = _interactableCreationData[index];
            var interactableContent = data.interactableContent;
            var parameterIndex = interactableContent.parameters.FindIndex(parameter => parameter.title == parameterTitle);

            if (parameterIndex == -1)
            {
                Debug.LogError($"Missing parameter {parameterTitle} in interactable {interactableIdentifier}.");
                return;
            }

            var parameter = interactableContent.parameters[parameterIndex];
            parameter.wildcardConfiguration = configuration;
            interactableContent.parameters[parameterIndex] = parameter;
            _interactableCreationData[index] = data;

            SetHasChanges(true);
        }

        /// <summary>
        /// Replaces a runtime relation identified by relationIdentifier, ownerIdentifier and its
        /// 1-based ordinal among relations sharing both, because those two fields alone need not be
        /// unique.
        /// </summary>
        public void UpdateRelation(RelationData relation, int numberInSameRelationList)
        {
            // Counts only the entries that match both identifiers and returns the list index of
            // the one whose count equals the requested ordinal.
            int FindIndex()
            {
                var counter = 0;

                for (var i = 0; i < _relationData.Count; i++)
                {
                    var existingRelation = _relationData[i];
                    // Example: for the list [A/o1, B/o1, A/o1, A/o2] and relation A/o1 with
                    // ordinal 2, index 0 counts as 1, indices 1 and 3 are skipped, and index 2
                    // counts as 2, so index 2 is replaced.
                    if (existingRelation.relationIdentifier != relation.relationIdentifier) continue;
                    if (existingRelation.ownerIdentifier != relation.ownerIdentifier) continue;

                    counter++;

                    // Counting starts at 1, so an ordinal of 0 or less, or one above the number of
                    // matches, never hits and ends in the logged not-found case.
                    if (counter == numberInSameRelationList)
                        return i;
                }

                return -1;
            }

            var index = FindIndex();

            if (index == -1)
            {
                Debug.LogError($"Missing relation with id {relation.relationIdentifier} at count {numberInSameRelationList} in scenario.");
                return;
            }

            _relationData[index] = relation;

            SetHasChanges(true);
        }

        /// <summary>
        /// Decimal counterpart of UpdateStartOrEndValue, with the same interactable and parameter
        /// lookups and the same SetFieldValue call; it is shared by the duration, speed and delay
        /// setters.
        /// </summary>
        private void UpdateDecimalFieldValue(InteractableData defaultInteractableData, string parameterTitle, string fieldName, decimal value)
        {
            var interactableIdentifier = defaultInteractableData.interactableIdentifier;
            var index = _interactableData.FindIndex(data => data.interactableIdentifier == interactableIdentifier);

            if (index == -1)
            {
                Debug.LogError($"Missing interactable {defaultInteractableData.interactableContent.title} in scenario.");
                return;
            }

            var data = _interactableData[index];
            var parameterIndex = data.interactableContent.parameters.FindIndex(parameter => parameter.title == parameterTitle);

            if (parameterIndex == -1)
            {
                Debug.LogError($"Missing parameter {parameterTitle} in interactable {defaultInteractableData.interactableContent.title}.");
                return;
            }

            data.interactableContent.parameters[parameterIndex].SetFieldValue(fieldName, value);

            SetHasChanges(true);
        }

        /// <summary>
        /// Resets the identifiers, metadata, player count and both interactable lists to default,
        /// then clears HasChanges. Afterwards the interactable lists are null, so call Initialize
        /// again before using anything that reads them.
        /// </summary>
        public void Clear()
        {
            _scenarioIdentifier = default;
            _modelIdentifier = default;
            _metaData = default;
            _players = default;
            _interactableData = default;
            _interactableCreationData = default;

            SetHasChanges(false);
        }

        /// <summary>
        /// Public so callers can raise or clear the flag directly; the mutators here call it with
        /// true.
        /// </summary>
        public void SetHasChanges(bool value)
        {
            HasChanges = value;
        }

        /// <summary>
        /// Packs the current state into a new ScenarioData and ScenarioCreationData pair without
        /// resetting anything, so it can be called more than once.
        /// </summary>
        public ScenarioBuildResult Build()
        {
            // Relations are the only collection converted with ToArray; the other lists are
            // assigned directly.
            var scenarioData = new ScenarioData
            {
                scenarioIdentifier = _scenarioIdentifier,
                modelIdentifier = _modelIdentifier,
                scenarioContent = new ScenarioContent
                {
                    meta = _metaData,
                    players = _players,
                    interactables = _interactableData,
                    aiCharacters = _aiCharacterData,
                    relations = _relationData.ToArray()
                }
            };

            // The creation half carries the scenario identifier but not the model identifier or
            // metadata, and relation links go out under the spiders field they were loaded from.
            var creationData = new ScenarioCreationData
            {
                scenarioIdentifier = _scenarioIdentifier,
                scenarioContent = new ScenarioCreationContent
                {
                    interactables = _interactableCreationData,
                    aiCharacters = _aiCharacterCreationData,
                    spiders = _relationLinkCreationData,
                    relations = _relationCreationData
                }
            };

            // Both halves are returned together, so the caller receives matching runtime and
            // creation data from one call.
            return new ScenarioBuildResult
            {
                scenarioData = scenarioData,
                creationData = creationData
            };
        }
    }
}
