/*
 * Builds the plain-text instruction strings that prime an AI character. One is a full prompt for
 * explaining a single interactable; the others are reusable pieces for the name, the scenario, the
 * personality and file-search access. InteractableExplanation builds its prompt from Name, the
 * backstory, the caller's base instructions and Personality, then describes the interactable and
 * the current value of each parameter. Every method only concatenates text and keeps no state, so
 * each result depends only on its arguments.
 */
using System.Collections.Generic;
using System.Linq;
using Echo.Scenario;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Echo.AI
{
    public struct AIInstruction
    {
        /// <summary>
        /// The parts are appended without separators, so each piece must carry its own spacing and
        /// punctuation. An interactable with no parameter components gets a short reply rule and an
        /// early return. Otherwise the count, the value rules and one sentence per parameter
        /// follow; for example, two parameters give "It has 2." and two value sentences.
        /// </summary>
        public static string InteractableExplanation(List<string> baseInstructions, AICharacterData characterData, InteractableComponent interactable)
        {
            var sb = new StringBuilder();
            sb.Append(Name(characterData.characterContent.name));
            sb.Append(characterData.characterContent.backstory);
            foreach (string instruction in baseInstructions)
            {
                sb.Append(instruction);
            }
            sb.Append(Personality(characterData.characterContent.personality));

            InteractableInstance instance = interactable.Instance;
            sb.Append("You are part of a scenario." +
                      "This scenario contains interactive elements.");
            
            sb.Append("You have specific knowledge of the " + instance.Title + " interactive element.");
            sb.Append("It has a description: " + instance.Description + ".");
            ParameterComponentBase[] parameters = interactable.ParameterComponents;
            
            if (parameters.Length == 0)
            {
                sb.Append("This element has no interactive parts. If asked about it, you say that it has no interactive parts.");
                return sb.ToString();
            }
            
            sb.Append($"This element has interactive parts. It has {parameters.Length}.");
            sb.Append("Each interactive part has a value. The value can be a number, text or a boolean value. It relates to the state of the interactive part.");
            
            sb.Append("When talking about interactive parts using boolean values, you don't mention the word 'boolean', 'true' or 'false' but rather their state based on this value.");

            foreach (ParameterComponentBase parameter in parameters)
            {
                ParameterInstance parameterInstance = parameter.GetBaseInstance();
                // The value is read when the prompt is built, so the text reflects the parameter's
                // state at that moment and is not refreshed later.
                JValue jValue = parameterInstance.GetCurrentJValue();
                sb.Append($"The interactive part {parameterInstance.Title} has a value of {jValue}.");
            }
            
            sb.Append("You are able to explain the interactive parts and their values based on the interactive element's description.");
            sb.Append("Only explain the interactive parts. Don't mention the interactive element's description.");
            sb.Append("You start your responses with an explanation without a greeting.");
            
            return sb.ToString();
        }
        
        public static string Name(string name)
        {
            // Null and empty names both yield "You have no name.".
            string hasName = string.IsNullOrEmpty(name) ? "You have no name." : "Your name is " + name + ".";
            return "Act as a person. " + hasName;
        }
        
        public static string ScenarioKnowledge(ScenarioData scenario)
        {
            string title = scenario.scenarioContent.meta.title;
            string description = scenario.scenarioContent.meta.description;
            string[] interactableNames = ScenarioUtility.GetInteractableNames(scenario);
            // With no interactables the suffix is empty; with names Door and Lamp it reads " This
            // scenario contains interactive elements: Door, Lamp.".
            string containsInteractables = interactableNames.Length == 0 
                ? string.Empty 
                : " This scenario contains interactive elements: " + string.Join(", ", interactableNames) + ".";
            return "You are part of a scenario. The name of this scenario is " + title + ". The description is: " + description + "." + containsInteractables;
        }
        
        public static string Personality(AICharacterPersonality personality)
        {
            // Values are inserted as given; nothing here checks them against the 1-10 scale stated
            // in the text. The fields map kindness to agreeableness, orderliness to
            // conscientiousness, sociability to extraversion and stability to emotional stability.
            return $"Your personality traits based on the big 5 personality traits are (on a scale of 1-10, 10 being the most) " +
                   $"agreeableness={personality.kindness}," +
                   $"conscientiousness={personality.orderliness}," +
                   $"extraversion={personality.sociability}," +
                   $"emotional stability={personality.stability}," +
                   $"openness to experience={personality.openness}.";
        }
        
        public static string VectorStoreUsage(string[] files)
        {
            var sb = new StringBuilder();
            sb.Append("You have access to file_search to help you answer questions. ");
            sb.Append("If a question is related to the name of a file, always use file_search to answer the question. ");
            sb.Append("Do not make up answers if the answer is related to the contents of a file.");
            sb.Append("Here are the files you have access to: ");
            // Files are numbered from 1, so ["a", "b"] gives "File 1: a. File 2: b. "; an empty
            // array leaves only the fixed instructions.
            for (int i = 0; i < files.Length; i++)
            {
                sb.Append($"File {i+1}: {files[i]}. ");
            }
            return sb.ToString();
        }
    }
}
