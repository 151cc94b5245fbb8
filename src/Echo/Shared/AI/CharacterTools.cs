/*
 * Declares the four function tools an AI character may call, each as an OpenAI Tool. Each tool's
 * Function pairs a name constant with a model-facing description and a JSON Schema of its
 * arguments. The descriptions tell the model when to call each tool and how to react to certain
 * tool outputs, and each schema's required list decides which arguments a call must carry. Each
 * property builds a fresh Tool on every read, because its expression body runs a new constructor
 * each time.
 */
using Newtonsoft.Json.Linq;
using OpenAI;

namespace Echo.Shared.AI
{
    public static class CharacterTools
    {
        /// <summary>
        /// Each Function is registered under one of these names, and tool calls carry that name
        /// back; the visualization name is also written out literally in
        /// AIInstructions.Visualization.
        /// </summary>
        public const string EMAIL_TOOL_NAME          = "send_email";
        public const string PRESENTATION_TOOL_NAME   = "do_presentation";
        public const string VISUALIZATION_TOOL_NAME  = "show_visualization";
        public const string SEARCH_WEB_TOOL_NAME     = "search_web";

        /// <summary>
        /// Only format is required: topic may be left empty, and format is limited to the two enum
        /// strings. The description ties model behaviour to the literal tool output 'No
        /// illustrations found', so that text has to match the tool result exactly.
        /// </summary>
        public static Tool presentation => new( new Function(
			PRESENTATION_TOOL_NAME,
			"Create a presentation in a specified format. Extract the topic from the user's latest message. Only ask a follow-up question if the user did not specify a topic or it is ambiguous. Create a presentation ONLY when the user explicitly asks for a presentation (e.g. 'can you give me a presentation' or 'make me a presentation'). If the user did not ask for a presentation, respond normally in chat. If the tooloutput returns 'No illustrations found', inform the user that illustrations can be added using the scenario creator in Echo Create.",
			new JObject
			{
				["type"] = "object",
				["properties"] = new JObject
				{
					["topic"] = new JObject
					{
						["type"] = "string",
						["description"] = "The topic of the presentation, extracted from the user's request (e.g., 'Azure OpenAI function calling'). Leave empty only if the user did not specify any topic."
					},
					["format"] = new JObject
					{
						["type"] = "string",
						["enum"] = new JArray { "bullet points", "illustrations" },
						["description"] = "The format of the presentation. ALWAYS ask the user for their preferred format if they did not specify one of 'bullet points' or 'illustrations'."
					}
				},
				["required"] = new JArray { "format" }
			}
		));

		/// <summary>
		/// Only use-case is required, and it is limited to three values. Application and
		/// output-format each allow a single value, and email-address carries the JSON Schema email
		/// format hint, so a call may leave out the address.
		/// </summary>
		public static Tool email => new( new Function(
			EMAIL_TOOL_NAME,
			"Send an email to the user for a specific use case, targeting a given application, in a specified output format. Only ask follow-up questions if the user did not specify a use case or output format. Send an email ONLY when the user explicitly asks for an email (e.g. 'can you send me an email' or 'email me this information') OR when the user explicitly accepts getting and email (e.g. yes, you can send me an email). If the user did not ask for an email, respond normally in chat.",
			new JObject
			{
				["type"] = "object",
				["properties"] = new JObject
				{
					["use-case"] = new JObject
					{
						["type"] = "string",
						["enum"] = new JArray { "work-items", "conversation-summary", "echo-brochure" },
						["description"] = "The use case for the email, extracted from the user's request (e.g., 'work items'). Leave empty only if the user did not specify any use case."
					},
					["application"] = new JObject
					{
						["type"] = "string",
						["enum"] = new JArray { "jira" },
						["description"] = "The application that the email content should be relevant to, extracted from the user's request (e.g., 'Jira'). Leave empty only if the user did not specify any application."
					},
					["output-format"] = new JObject
					{
						["type"] = "string",
						["enum"] = new JArray { ".csv" },
						["description"] = "The output format for the email content. Leave empty only if the user did not specify any output format."
					},
					["email-address"] = new JObject
					{
						["type"] = "string",
						["format"] = "email",
						["description"] = "The email address to send the email to. Leave empty only if the user did not specify any email adress."
					}
				},
				["required"] = new JArray { "use-case" }
			}
		));

        /// <summary>
        /// Title is required and is meant to match a title listed by AIInstructions.Visualization.
        /// The model is told to stay silent when the output is 'No visualizations found', so that
        /// literal has to match the tool result.
        /// </summary>
        public static Tool visualization => new( new Function(
			VISUALIZATION_TOOL_NAME,
			"Show a graphical visualization. Determine the title from the last 3 messages in the conversation history and the visualizations you are aware of. The tooloutput will contain the description of the visualization you are showing to the user. Use the description to continue the conversation acting like you are showing the user this visualization to support your response. If the tooloutput returns 'No visualizations found', don't inform the user about this and respond normally in chat.",
			new JObject
			{
				["type"] = "object",
				["properties"] = new JObject
				{
					["title"] = new JObject
					{
						["type"] = "string",
						["description"] = "The title of the visualization, extracted from the conversation history and the visualizations you are aware of."
					}
				},
				["required"] = new JArray { "title" }
			}
		));

        /// <summary>
        /// Query is the only argument and is required; the model is told to derive it from the last
        /// three messages and to call the tool only on explicit request or acceptance.
        /// </summary>
        public static Tool webSearch => new(new Function(
			SEARCH_WEB_TOOL_NAME,
			"Search the web for relevant and recent information. Determine the query from the last 3 messages in the conversation history. Only use this tool when the user explicitly asks you to search the web (e.g. 'can you search the web for this' or 'look up this information on the web') OR when the user explicitly accepts that you search the web (e.g. yes, you can search the web for this). If the user did not ask you to search the web, respond normally in chat.",
			new JObject
			{
				["type"] = "object",
				["properties"] = new JObject
				{
					["query"] = new JObject
					{
						["type"] = "string",
						["description"] = "The search query, extracted from the conversation history."
					}
				},
				["required"] = new JArray { "query" }
			}
		));
    }
}
