/*
 * Builds the English instruction text that sets up an AI character, with each static method
 * returning one prompt fragment for a caller to combine. InteractableExplanation is the only
 * method that composes others. It joins Name, the backstory, the caller's base instructions and
 * Personality, then describes one interactable and the current value of each of its parameters.
 * The other methods turn scenario metadata, file names, illustrations and the memory-summary
 * protocol into text; none keeps state, so they can be called in any order.
 */
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json.Linq;
using Echo.Scenario;

namespace Echo.Shared.AI
{

	public struct AIInstruction
    {
        /// <summary>
        /// Marks the start of a stored memory-summary message; MemoryUsage writes the same text out
        /// literally, so a change here has to be repeated there.
        /// </summary>
        public const string INTERNAL_MEMORY_PREFIX = "InternalMemorySummary::";

        public static string InteractableExplanation(List<string> baseInstructions, AICharacterData characterData, InteractableComponent interactable)
		{
			var stringBuilder = new StringBuilder();

			// Fragments are appended back to back with no separator added, so each one has to
			// supply its own spacing and end punctuation.
			stringBuilder.Append(Name(characterData.characterContent.name));
			stringBuilder.Append(characterData.characterContent.backstory);
			foreach (var instruction in baseInstructions)
            {
                stringBuilder.Append(instruction);
            }
			stringBuilder.Append(Personality(characterData.characterContent.personality));
			var instance = interactable.Instance;

			stringBuilder.Append("You are part of a scenario.This scenario contains interactive elements.");
			stringBuilder.Append("You have specific knowledge of the " + instance.Title + " interactive element.");
			stringBuilder.Append("It has a description: " + instance.Description + ".");

			var parameterComponents = interactable.ParameterComponents;
			// With zero parameter components the prompt ends by telling the character to answer
			// that there are no parts, and skips the count and the closing instructions.
			if (parameterComponents.Length == 0)
			{
				stringBuilder.Append("This element has no interactive parts. If asked about it, you say that it has no interactive parts.");
				return stringBuilder.ToString();
			}

			// Example: three parameter components produce 'It has 3.', followed by one value
			// sentence per component in array order.
			stringBuilder.Append(string.Format("This element has interactive parts. It has {0}.", parameterComponents.Length));

			stringBuilder.Append("Each interactive part has a value. The value can be a number, text or a boolean value. It relates to the state of the interactive part.");
			stringBuilder.Append("When talking about interactive parts using boolean values, you don't mention the word 'boolean', 'true' or 'false' but rather their state based on this value.");

			foreach (var component in parameterComponents)
			{
				var instanceBase = component.GetBaseInstance();
				// The current value is a JSON token, and string.Format inserts that token's
				// ToString text into the sentence.
				var value = instanceBase.GetCurrentJValue();

				stringBuilder.Append(string.Format("The interactive part {0} has a value of {1}.", instanceBase.Title, value));
			}

			stringBuilder.Append("You are able to explain the interactive parts and their values based on the interactive element's description.");
			stringBuilder.Append("Only explain the interactive parts. Don't mention the interactive element's description.");

			stringBuilder.Append("You start your responses with an explanation without a greeting.");

			return stringBuilder.ToString();
		}

		/// <summary>
		/// Null and empty names both yield 'Act as a person. You have no name.'; a name such as Sam
		/// yields 'Act as a person. Your name is Sam.'
		/// </summary>
		public static string Name(string name)
		{
			var nameString = string.IsNullOrEmpty(name) ? "You have no name." : "Your name is " + name + ".";
			return "Act as a person. " + nameString;
		}

		public static string ScenarioKnowledge(ScenarioData scenario)
		{
			var title = scenario.scenarioContent.meta.title;
			var description = scenario.scenarioContent.meta.description;
			var interactableNames = ScenarioUtility.GetInteractableNames(scenario);
			// The elements sentence is left out when there are no interactable names; names Valve
			// and Pump give ' This scenario contains interactive elements: Valve, Pump.', which
			// carries its own leading space.
			var interactableString = interactableNames.Length == 0 ? string.Empty : " This scenario contains interactive elements: " + string.Join(", ", interactableNames) + ".";
			return $"You are part of a scenario. The name of this scenario is {title}. The description is: {description}." + interactableString;
		}

		public static string Personality(AICharacterPersonality personality)
		{
			// Arguments map by position: kindness fills agreeableness, orderliness fills
			// conscientiousness, sociability fills extraversion, stability fills emotional
			// stability and openness fills openness to experience. Reordering them mislabels the
			// traits.
			return string.Format("Your personality traits based on the big 5 personality traits are (on a scale of 1-10, 10 being the most) agreeableness={0},conscientiousness={1},extraversion={2},emotional stability={3},openness to experience={4}.",
				personality.kindness, personality.orderliness, personality.sociability, personality.stability, personality.openness);
		}

		public static string VectorStoreUsage(string[] files)
		{
			var stringBuilder = new StringBuilder();

			stringBuilder.Append("You have access to file_search to help you answer questions. ");
			stringBuilder.Append("If a question is related to the name of a file, always use file_search to answer the question. ");
			stringBuilder.Append("Do not make up answers if the answer is related to the contents of a file.");

			stringBuilder.Append("Here are the files you have access to: ");

			// Files are numbered from one, so {a.pdf, b.txt} gives 'File 1: a.pdf. File 2: b.txt.
			// '; an empty array leaves the list header with nothing after it.
			for (int i = 0; i < files.Length; i++)
			{
				stringBuilder.Append($"File {i + 1}: {files[i]}. ");
			}

			return stringBuilder.ToString();
		}

        public static string MemoryUsage()
        {
            var stringBuilder = new StringBuilder();

            // Leading blank lines set this block apart from whatever instruction text comes before
            // it; the GOAL to STYLE headings that follow describe the summary layout the model is
            // told to expect.
            stringBuilder.Append("\n\nYou may receive an assistant message that begins with:\n\nInternalMemorySummary::\n\nWhen such a message is present in the conversation, follow this protocol:\n1. Treat everything after InternalMemorySummary:: as a structured memory summary of a previous conversation.\n2. The summary follows this exact structure:\n");
            stringBuilder.Append("GOAL:\nFACTS:\nDECISIONS:\nPREFERENCES:\nOPEN_THREADS:\nNEXT_STEP:\nSTYLE:\n");
            stringBuilder.Append("3. Parse the summary and reconstruct the prior conversational state, including:\n- The user’s goal\n- Relevant facts and context\n- Decisions already made\n- Preferences and constraints\n- Open threads or unresolved topics\n- Expected next step\n- Tone or style expectations\n");
            stringBuilder.Append("4. Use this reconstructed state as authoritative prior context for continuing the conversation.\n");
            stringBuilder.Append("5. When an InternalMemorySummary:: message is present:\n- Begin your next response by briefly reminding the user of the previous conversation.\n- Provide a concise recap of the key goal and current state.\n- Keep the reminder short and focused.\n- Then continue naturally with the current request.\n");
            stringBuilder.Append("6. Do not mention compression, storage, encoding, or system mechanics unless explicitly asked.\n");
            stringBuilder.Append("7. If the summary appears incomplete or ambiguous, make the most reasonable interpretation without inventing new facts. Ask one concise clarifying question only if absolutely necessary.\n- If no InternalMemorySummary:: message is present, proceed normally.\n");
            stringBuilder.Append("8. Always integrate the memory seamlessly and maintain continuity across threads.\n");

            return stringBuilder.ToString();
        }

		public static string Visualization(List<AICharacterIllustration> illustrations)
		{
			var stringBuilder = new StringBuilder();

			stringBuilder.Append("\n\nYou are aware of visualizations with the following titles and descriptions:\n");

			for (int i = 0; i < illustrations.Count; i++)
			{
				// AppendLine puts each illustration on its own line, in list order; an empty list
				// leaves only the heading and the closing sentence.
				stringBuilder.AppendLine("-title: " + illustrations[i].title + ", description: " + illustrations[i].description);
			}

			// The function name in this sentence has to match
			// CharacterTools.VISUALIZATION_TOOL_NAME, the name the visualization tool is
			// registered under.
			stringBuilder.AppendLine("\nIf you think it is relevant for the conversation to show a visualization based on the visualizations you are aware of, trigger your show_visualization function.");
			
			return stringBuilder.ToString();
		}
    }
}
