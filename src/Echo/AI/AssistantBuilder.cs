/*
 * Assembles the request that creates an OpenAI assistant from a model, a name, a tool list and one
 * instruction text. Instructions are kept in a linked list seeded from the base settings. Each
 * setter owns one node: it inserts the node on the first call and only overwrites its text
 * afterwards, so repeated calls never duplicate a section. Name and backstory go at the front,
 * action objects sit right after the action types, and other sections are appended in the order
 * they are first set. Build joins the nodes with spaces.
 */
using System;
using System.Collections.Generic;
using Echo.Scenario;
using Echo.Shared.AI;
using Newtonsoft.Json.Linq;
using OpenAI;
using OpenAI.Assistants;
using UnityEngine;

namespace Echo.AI
{
    /// <summary>
    /// Helper class to build a <see cref="CreateAssistantRequest"/> object.
    /// </summary>
    public class AssistantBuilder
    {
        private readonly string _assistantName;
        private readonly string _model;
        /// <summary>
        /// The order of this list is the order of the final instruction text.
        /// </summary>
        private readonly LinkedList<string> _instructions;

        /// <summary>
        /// Joined with ". " into one prefix, which is added once ahead of the allowed-action list.
        /// </summary>
        private static readonly string[] ActionInstructionPrefixes =
        {
            "You can perform actions and can indicate that in JSON format at the end of every response, putting the sign | in front and at the end of the JSON.",
            "The JSON object looks as follows: {\"action\": \"action_name\", \"objectName\": \"object_name\"}.",
            "You can perform 1 action per response.",
            "You only perform actions when you are specifically asked to do so."
        };

        /// <summary>
        /// Each node field stays null until its setter first runs. After that the setter changes
        /// only the node's Value, so the node keeps its position.
        /// </summary>
        private LinkedListNode<string> _nameNode;
        private LinkedListNode<string> _backStoryNode;
        private LinkedListNode<string> _actionTypePrefixNode;
        private LinkedListNode<string> _actionTypesNode;
        private LinkedListNode<string> _actionObjectsNode;
        private LinkedListNode<string> _scenarioKnowledgeNode;
        private LinkedListNode<string> _interactableKnowledgeNode;
        private LinkedListNode<string> _personalityNode;
        private LinkedListNode<string> _vectorStoreUsageNode;
        private LinkedListNode<string> _languageNode;
        private LinkedListNode<string> _memoryUsageNode;
        private LinkedListNode<string> _visualizationNode;

        private readonly List<Tool> _tools = new List<Tool>();

        public AssistantBuilder(string assistantName, AssistantSettings baseSettings)
        {
            _assistantName = assistantName;
            _model = baseSettings.model;
            _instructions = new LinkedList<string>(baseSettings.instructions);
        }

        public AssistantBuilder SetName(string name)
        {
            string nameInstruction = AIInstruction.Name(name);

            if (_nameNode == null)
            {
                _nameNode = new LinkedListNode<string>(nameInstruction);
                // AddFirst puts the name ahead of the base instructions and of any backstory
                // already added.
                _instructions.AddFirst(_nameNode);
            }
            else
            {
                _nameNode.Value = nameInstruction;
            }

            return this;
        }

        /// <summary>
        /// Set preset backstory for the AI character. This is used to set the AI's backstory to a specific value.
        /// </summary>
        /// <param name="instructions">The backstory of the character. Note that this can either be a premade backstory or a generated one.</param>
        public AssistantBuilder SetPresetInstructions(string instructions)
        {
            // Shares the backstory node with SetBackstory, so whichever of the two is called last
            // wins.
            if (_backStoryNode == null)
            {
                _backStoryNode = new LinkedListNode<string>(instructions);

                // The backstory goes right after the name if one exists, otherwise at the front. A
                // name set later is still placed ahead of it.
                if (_nameNode == null)
                {
                    _instructions.AddFirst(_backStoryNode);
                }
                else
                {
                    _instructions.AddAfter(_nameNode, _backStoryNode);
                }
            }
            else
            {
                _backStoryNode.Value = instructions;
            }

            return this;
        }

        /// <summary>
        /// Set the backstory of the AI character. This is used to set the AI's backstory to a specific value.
        /// </summary>
        public AssistantBuilder SetBackstory(string backstory, string language)
        {
            // An empty backstory leaves any earlier backstory unchanged.
            if (string.IsNullOrEmpty(backstory))
                return this;

            if (!backstory.EndsWith('.'))
                backstory += ".";

            string backStoryInstruction = $"Your backstory is as follows ({language}): \"{backstory}\"";

            if (_backStoryNode == null)
            {
                _backStoryNode = new LinkedListNode<string>(backStoryInstruction);

                if (_nameNode == null)
                {
                    _instructions.AddFirst(_backStoryNode);
                }
                else
                {
                    _instructions.AddAfter(_nameNode, _backStoryNode);
                }
            }
            else
            {
                _backStoryNode.Value = backStoryInstruction;
            }

            return this;
        }

        public AssistantBuilder SetAllActionTypes()
        {
            // ~0 sets every bit, so every defined flag except NONE passes in GetActionString.
            return SetActionTypes((AICharacterActionType) ~0);
        }

        public AssistantBuilder SetActionTypes(AICharacterActionType actions)
        {
            // The prefix is added once at the list's current end, and the action types and then
            // the action objects are chained after it.
            if (_actionTypePrefixNode == null)
            {
                string actionTypePrefix = string.Join(". ", ActionInstructionPrefixes);

                _actionTypePrefixNode = new LinkedListNode<string>(actionTypePrefix);
                _instructions.AddLast(_actionTypePrefixNode);
            }

            string actionString = GetActionString(actions);
            string actionTypeString = $"Actions you can perform: {actionString}.";

            if (_actionTypesNode == null)
            {
                _actionTypesNode = new LinkedListNode<string>(actionTypeString);
                _instructions.AddAfter(_actionTypePrefixNode, _actionTypesNode);
            }
            else
            {
                _actionTypesNode.Value = actionTypeString;
            }

            return this;
        }

        public AssistantBuilder SetScenarioKnowledge(ScenarioData scenario)
        {
            string scenarioInstruction = AIInstruction.ScenarioKnowledge(scenario);

            if (_scenarioKnowledgeNode == null)
            {
                _scenarioKnowledgeNode = new LinkedListNode<string>(scenarioInstruction);
                _instructions.AddLast(_scenarioKnowledgeNode);
            }
            else
            {
                _scenarioKnowledgeNode.Value = scenarioInstruction;
            }

            // Action objects are refreshed along with the scenario knowledge. This needs
            // SetActionTypes or SetAllActionTypes to have been called first.
            SetActionObjectKnowledge(scenario.scenarioContent.interactables);
            return this;
        }

        private void SetActionObjectKnowledge(List<InteractableData> scenarioInteractableData)
        {
            // Without the action types node there is nothing to place the objects after, so the
            // call only logs an error.
            if (_actionTypesNode == null)
            {
                Debug.LogError("You must add action types before adding action objects.");
                return;
            }

            List<string> actionObjects = new List<string>();
            if (scenarioInteractableData.Count != 0)
            {
                for (int i = 0; i < scenarioInteractableData.Count; ++i)
                {
                    InteractableContent interactableContent = scenarioInteractableData[i].interactableContent;
                    string actionString = GetActionString(interactableContent.meta.aiInteraction);

                    // Interactables whose AI interaction holds no flag besides NONE are left out.
                    if (actionString == null)
                        continue;

                    // For example, a title "Valve" allowing only POINT gives "Valve (point)".
                    string actionObject = $"{interactableContent.title} ({actionString})";
                    actionObjects.Add(actionObject);
                }
            }

            // With no usable objects, the assistant is still told to refuse requests for actions.
            string actionObjectString = actionObjects.Count != 0
                ? $"The only objects you can perform actions on are: {string.Join(", ", actionObjects)}. If an action is asked of you that is not possible, you will tell the user that you cannot perform that action."
                : "There are no objects you can perform actions on. If an action is asked of you, you will tell the user that you cannot perform that action.";

            if (_actionObjectsNode == null)
            {
                _actionObjectsNode = new LinkedListNode<string>(actionObjectString);
                _instructions.AddAfter(_actionTypesNode, _actionObjectsNode);
            }
            else
            {
                _actionObjectsNode.Value = actionObjectString;
            }
        }

        /// <summary>
        /// Sets the knowledge about the interactable elements in the scenario or model.
        /// </summary>
        /// <param name="type">Determines how you want to start the instruction.</param>
        /// <param name="interactableData">The data used to get a title and description of each of the interactable elements.</param>
        public AssistantBuilder SetInteractableKnowledge(InteractableKnowledgeType type, IEnumerable<InteractableData> interactableData)
        {
            // An unknown type gives a null lead-in, and the interpolation below renders it as
            // empty text.
            string interactableKnowledgeInstructionString = GetInteractableKnowledgeInstructionString(type);
            string interactableListString = GetInteractableKnowledgeListString(interactableData);

            // If no interactable has a description, the knowledge node is neither added nor
            // changed.
            if (interactableListString == null)
                return this;

            string interactableKnowledgeString = $"{interactableKnowledgeInstructionString}. A list of the interactive elements with their description is: {interactableListString}.";

            if (_interactableKnowledgeNode == null)
            {
                _interactableKnowledgeNode = new LinkedListNode<string>(interactableKnowledgeString);
                _instructions.AddLast(_interactableKnowledgeNode);
            }
            else
            {
                _interactableKnowledgeNode.Value = interactableKnowledgeString;
            }

            return this;
        }

        public AssistantBuilder SetPersonality(AICharacterPersonality personality)
        {
            string personalityInstruction = AIInstruction.Personality(personality);

            if (_personalityNode == null)
            {
                _personalityNode = new LinkedListNode<string>(personalityInstruction);
                _instructions.AddLast(_personalityNode);
            }
            else
            {
                _personalityNode.Value = personalityInstruction;
            }

            return this;
        }

        /// <summary>
        /// By default, the assistant does not know the content of the files in the vector store. This method explicitly sets that it does.
        /// </summary>
        /// <param name="files">The files in the vector store.</param>
        public AssistantBuilder SetVectorStoreUsage(string[] files)
        {
            string vectorStoreInstruction = AIInstruction.VectorStoreUsage(files);

            if (_vectorStoreUsageNode == null)
            {
                _vectorStoreUsageNode = new LinkedListNode<string>(vectorStoreInstruction);
                _instructions.AddLast(_vectorStoreUsageNode);
            }
            else
            {
                _vectorStoreUsageNode.Value = vectorStoreInstruction;
            }

            return this;
        }

        public AssistantBuilder SetLanguage(string language)
        {
            // Only "nl" and "en" are mapped. Any other code, such as "de", gives "Answer in your
            // language of choice unless spoken to in another language."
            var languages = new Dictionary<string, string>
            {
                { "nl", "Dutch" },
                { "en", "English" }
            };

            string languageInstruction = $"Answer in {languages.GetValueOrDefault(language, "your language of choice")} unless spoken to in another language.";

            if (_languageNode == null)
            {
                _languageNode = new LinkedListNode<string>(languageInstruction);
                _instructions.AddLast(_languageNode);
            }
            else
            {
                _languageNode.Value = languageInstruction;
            }

            return this;
        }

        /// <summary>
        /// Tells the assistant how to continue from the summary of a previous conversation it may be given.
        /// </summary>
        public AssistantBuilder SetMemoryUsage()
        {
            string memoryUsageInstruction = AIInstruction.MemoryUsage();

            if (_memoryUsageNode == null)
            {
                _memoryUsageNode = new LinkedListNode<string>(memoryUsageInstruction);
                _instructions.AddLast(_memoryUsageNode);
            }
            else
            {
                _memoryUsageNode.Value = memoryUsageInstruction;
            }

            return this;
        }

        public AssistantBuilder AddPresentationFunction()
        {
            return AddTool(CharacterTools.presentation);
        }

        /// <summary>
        /// Lets the assistant show the illustrations of the character, which it is told about.
        /// </summary>
        public AssistantBuilder AddVisualizationFunction(List<AICharacterIllustration> illustrations)
        {
            // The illustration instruction and the visualization tool are always added together.
            string visualizationInstruction = AIInstruction.Visualization(illustrations);

            if (_visualizationNode == null)
            {
                _visualizationNode = new LinkedListNode<string>(visualizationInstruction);
                _instructions.AddLast(_visualizationNode);
            }
            else
            {
                _visualizationNode.Value = visualizationInstruction;
            }

            return AddTool(CharacterTools.visualization);
        }

        public AssistantBuilder AddMailFunction()
        {
            return AddTool(CharacterTools.email);
        }

        public AssistantBuilder AddWebSearchFunction()
        {
            return AddTool(CharacterTools.webSearch);
        }

        private AssistantBuilder AddTool(Tool tool)
        {
            // Tools are deduplicated by function name, so calling an Add method twice keeps one
            // entry.
            if (!_tools.Exists(t => t.Function.Name == tool.Function.Name))
            {
                _tools.Add(tool);
            }

            return this;
        }

        private static string GetActionString(AICharacterActionType actions)
        {
            var actionsArray = new List<string>();
            // Names are taken in the enum's value order and lower-cased, and NONE is always
            // skipped.
            foreach (AICharacterActionType action in Enum.GetValues(typeof(AICharacterActionType)))
            {
                if (action == AICharacterActionType.NONE || !actions.HasFlag(action)) continue;

                actionsArray.Add(action.ToString().ToLower());
            }

            // Returns null rather than an empty string when nothing matches;
            // SetActionObjectKnowledge tests for that null.
            return actionsArray.Count == 0 ? null : string.Join(", ", actionsArray);
        }

        /// <summary>
        /// The lead-in has no final period; SetInteractableKnowledge adds one.
        /// </summary>
        private static string GetInteractableKnowledgeInstructionString(InteractableKnowledgeType knowledgeType)
        {
            return knowledgeType switch
            {
                InteractableKnowledgeType.SCENARIO => "You have knowledge about interactive elements in the scenario",
                InteractableKnowledgeType.MODEL => "You have knowledge about all interactive elements in the scene",
                InteractableKnowledgeType.ALL => "You have knowledge about all interactive elements in all scenarios",
                _ => null
            };
        }

        private static string GetInteractableKnowledgeListString(IEnumerable<InteractableData> interactableData)
        {
            var interactableDescriptionsList = new List<string>();
            foreach (InteractableData interactable in interactableData)
            {
                string interactableDescription = interactable.interactableContent.meta.description;
                if (string.IsNullOrEmpty(interactableDescription))
                    continue;

                string interactableTitleAndDescription = $"{interactable.interactableContent.title}: {interactableDescription}";
                interactableDescriptionsList.Add(interactableTitleAndDescription);
            }

            // Entries are "title: description" joined with commas, or null when none had a
            // description.
            return interactableDescriptionsList.Count == 0 ? null : string.Join(", ", interactableDescriptionsList);
        }

        /// <summary>
        /// Builds and returns a <see cref="CreateAssistantRequest"/> object.
        /// </summary>
        public CreateAssistantRequest Build()
        {
            // Fragments, base instructions included, are joined with single spaces in list order.
            string combinedInstructions = string.Join(" ", _instructions);

            string assistantName = _assistantName;
            return new CreateAssistantRequest(model: _model, name: assistantName, instructions: combinedInstructions, tools: _tools);
        }
    }
}
