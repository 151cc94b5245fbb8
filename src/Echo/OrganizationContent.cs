/*
 * Holds an organization's settings as read from the API. It answers whether a play mode is enabled
 * by comparing the title-cased enum name against supportedPlayModes. Default enables only the
 * group mode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Echo.Scenario;
using Newtonsoft.Json;

namespace Echo
{
	/// <summary>
	/// The content for an organization as retrieved from the API.
	/// </summary>
	[Serializable]
	public struct OrganizationContent
	{
		// Color in hex format.
		public string identityColor;
		public string openAiKey;
		public string elevenLabsKey;
		public List<string> supportedPlayModes;
		
		public static OrganizationContent Default => new()
		{
			identityColor = null,
			supportedPlayModes = new List<string> { GetPlayModeString(ScenarioPlayMode.GROUP) }
		};

		public bool SupportsPlayMode(ScenarioPlayMode playMode)
		{
			// A null list, as in a plain new() struct, supports no play mode.
			if (supportedPlayModes == null)
			{
				return false;
			}
			
			var playModeString = GetPlayModeString(playMode);
			
			return supportedPlayModes.Contains(playModeString);
		}

		public static string GetPlayModeString(ScenarioPlayMode playMode)
		{
			var playModeString = playMode.ToString().ToLowerInvariant();
			// GROUP becomes "group" and then "Group". The fixed en-US culture keeps the casing
			// independent of the device locale.
			return new CultureInfo("en-US", false).TextInfo.ToTitleCase(playModeString);
		}
	}
}
