/*
 * Turns JSON into scenario, model and interactable data. Each list parser goes through one of two
 * generic helpers: a synchronous one that returns an array, or an enumerator that adds items to a
 * caller's list one per step and reports progress through a callback. The per-type lambdas copy
 * the identifier fields and deserialize the nested content, which arrives as a JSON string inside
 * each entry. A few JObject extensions read and rename properties.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Echo.Shared.Api;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario
{
	public static class ScenarioJsonUtility
	{
		/// <summary>
		/// A missing key gives default(T). A present key is converted with Json.NET's
		/// Value&lt;T&gt;, so a value of an incompatible type throws instead of falling back.
		/// </summary>
		public static T ValueOrDefault<T>(this JObject jObject, string key)
		{
			JToken value;
			if (jObject.TryGetValue(key, out value))
			{
				return value.Value<T>();
			}
			return default;
		}
		
		public static T DeserializeBytesTo<T>(byte[] byes)
		{
			// The bytes are read as text through a StreamReader, which detects the encoding from a
			// byte order mark and otherwise uses UTF-8. The default serializer then streams them
			// into T, and all three readers are disposed when the method returns.
			using var ms = new MemoryStream(byes);
			using var reader = new StreamReader(ms);
			using var jsonReader = new JsonTextReader(reader);
			return JsonSerializer.CreateDefault().Deserialize<T>(jsonReader);
		}
		
		public static void RenameProperty(this JObject jObject, string oldName, string newName)
		{
			// A missing property makes this a no-op.
			var oldProperty = jObject.Property(oldName);
			if (oldProperty == null)
			{
				return;
			}
			var oldValue = oldProperty.Value;
			// Setting the old value to null detaches the token before the new property takes it.
			// Replace then puts the new property at the old one's position, so property order is
			// kept.
			oldProperty.Value = null;
			var newProperty = new JProperty(newName, oldValue);
			oldProperty.Replace(newProperty);
		}
		
		public static IEnumerator GetScenarioListFromJsonRoutine(string json, List<ScenarioData> result, Action<DataRequestUpdate<ScenarioData>> callback = null)
		{
			return GetListFromJsonRoutine(
				json,
				(ScenarioDataJson scenarioDataJson) =>
				{
					// An empty timestamp becomes the current local time. Otherwise it must match
					// this exact pattern, and the result is reformatted for display as
					// day-month-year hours:minutes.
					var parsedUpdatedAt = string.IsNullOrEmpty(scenarioDataJson.lastUpdated)
						? DateTime.Now
						: DateTime.ParseExact(scenarioDataJson.lastUpdated, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
					try
					{
						return new ScenarioData
						{
							scenarioIdentifier = scenarioDataJson.scenarioIdentifier,
							modelIdentifier = scenarioDataJson.modelIdentifier,
							lastUpdated = parsedUpdatedAt.ToString("dd-MM-yyyy HH:mm"),
							published = scenarioDataJson.published,
							scenarioContent = JsonConvert.DeserializeObject<ScenarioContent>(scenarioDataJson.scenarioContent)
						};
					}
					catch (Exception e)
					{
						// Content that fails to deserialize is logged and default is returned, and
						// the helper still adds that entry to the result list and reports it.
						Debug.LogError($"Error parsing scenario data: {scenarioDataJson.scenarioIdentifier}, message: {e.Message}");
						return default;
					}
				},
				result,
				callback
			);
		}
		
		public static IEnumerator GetScenarioListFromJsonRoutine(string json, List<ScenarioCreationData> result, Action<DataRequestUpdate<ScenarioCreationData>> callback = null)
		{
			return GetListFromJsonRoutine(
				json,
				(ScenarioCreationDataJson creationDataJson) =>
				{
					try
					{
						// Same per-entry handling as the ScenarioData routine: a content error is
						// logged and gives a default entry.
						return new ScenarioCreationData
						{
							scenarioIdentifier = creationDataJson.scenarioIdentifier,
							scenarioContent = JsonConvert.DeserializeObject<ScenarioCreationContent>(creationDataJson.scenarioContent)
						};
					}
					catch (Exception e)
					{
						Debug.LogError($"Error parsing scenario data: {creationDataJson.scenarioIdentifier}, message: {e.Message}");
						return default;
					}
				},
				result,
				callback
			);
		}
		
		public static ScenarioData[] GetScenarioListFromJson(string json)
		{
			// Same conversion as the ScenarioData routine above, but done all at once into an
			// array.
			return GetListFromJson(
				json,
				(ScenarioDataJson scenarioDataJson) =>
				{
					var parsedUpdatedAt = string.IsNullOrEmpty(scenarioDataJson.lastUpdated)
						? DateTime.Now
						: DateTime.ParseExact(scenarioDataJson.lastUpdated, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
					try
					{
						return new ScenarioData
						{
							scenarioIdentifier = scenarioDataJson.scenarioIdentifier,
							modelIdentifier = scenarioDataJson.modelIdentifier,
							lastUpdated = parsedUpdatedAt.ToString("dd-MM-yyyy HH:mm"),
							published = scenarioDataJson.published,
							scenarioContent = JsonConvert.DeserializeObject<ScenarioContent>(scenarioDataJson.scenarioContent)
						};
					}
					catch (Exception e)
					{
						Debug.LogError($"Error parsing scenario data: {scenarioDataJson.scenarioIdentifier}, message: {e.Message}");
						return default;
					}
				}
			);
		}
		
		public static ScenarioCreationData[] GetScenarioCreationDataFromJson(string json)
		{
			// There is no try here, so a nested content error propagates to the caller instead of
			// producing a default entry.
			return GetListFromJson(
				json,
				(ScenarioCreationDataJson creationDataJson) => new ScenarioCreationData
				{
					scenarioIdentifier = creationDataJson.scenarioIdentifier,
					scenarioContent = JsonConvert.DeserializeObject<ScenarioCreationContent>(creationDataJson.scenarioContent)
				}
			);
		}
		
		public static InteractableGroup[] GetInteractableGroupsFromJson(string json)
		{
			return GetListFromJson(
				json,
				(InteractableGroupJson interactableGroupJson) => new InteractableGroup
				{
                    id = interactableGroupJson.id,
					modelIdentifier = interactableGroupJson.modelIdentifier,
					groupContent = JsonConvert.DeserializeObject<InteractableGroupContent>(interactableGroupJson.groupContent)
				}
			);
		}

		public static InteractableCreateData[] GetInteractableCreateDataFromJson(string json)
		{
			return GetListFromJson(
				json,
				(InteractableCreateDataJson createDataJson) => new InteractableCreateData
				{
					interactableIdentifier = createDataJson.interactableIdentifier,
					interactableContent = JsonConvert.DeserializeObject<InteractableCreateContent>(createDataJson.interactableContent)
				}
			);
		}
		
		public static ModelData[] GetModelListFromJson(string json)
		{
			return GetListFromJson(
				json,
				(ModelDataJson modelDataJson) => new ModelData
				{
					modelIdentifier = modelDataJson.modelIdentifier,
					modelContent = JsonConvert.DeserializeObject<ModelContent>(modelDataJson.modelContent)
				}
			);
		}
		
		public static InteractableData[] GetInteractableListFromJson(string json)
		{
			return GetListFromJson(
				json,
				(InteractableDataJson interactableDataJson) => new InteractableData
				{
					modelIdentifier = interactableDataJson.modelIdentifier,
					interactableIdentifier = interactableDataJson.interactableIdentifier,
					interactableContent = JsonConvert.DeserializeObject<InteractableContent>(interactableDataJson.interactableContent)
				}
			);
		}

		/// <summary>
		/// Enumerator form of GetListFromJson, meant to run as a coroutine. The whole list is
		/// parsed up front. Each element is then converted, added to result and followed by one
		/// yield before its progress update.
		/// </summary>
		public static IEnumerator GetListFromJsonRoutine<TJson, TData>(
			string json,
			Func<TJson, TData> constructor,
			List<TData> result,
			Action<DataRequestUpdate<TData>> callback = null
		)
		{
			List<TJson> jsonList;
			try
			{
				jsonList = JsonConvert.DeserializeObject<List<TJson>>(json);
			}
			catch (Exception e)
			{
				// On a parse failure it logs and stops, and the callback is never invoked.
				Debug.LogError($"Failed parsing {typeof(TData).Name} list json: {json}, message: {e.Message}");
				yield break;
			}

			var totalCount = jsonList.Count;
			// An empty list still sends one success update with a count of zero, so a listener
			// hears of completion in that case too.
			if (totalCount == 0)
			{
				var emptyUpdate = DataRequestUpdate<TData>.CreateSuccess(0);
				callback?.Invoke(emptyUpdate);
				yield break;
			}
			
			for (var i = 0; i < totalCount; i++)
			{
				var data = constructor(jsonList[i]);
				result.Add(data);
				yield return null;
				// result.Count is passed as the progress count, so it matches the position in
				// jsonList only when the caller's list started empty. For example, three items
				// report 1/3, 2/3 and 3/3.
				var update = DataRequestUpdate<TData>.CreateUpdate(totalCount, result.Count, data, true);
				callback?.Invoke(update);
			}
		}
		
		/// <summary>
		/// Synchronous variant. A parse failure is logged and returns an empty array; otherwise the
		/// array has one slot per JSON element, in the same order.
		/// </summary>
		public static TData[] GetListFromJson<TJson, TData>(string json, Func<TJson, TData> constructor)
		{
			List<TJson> jsonList = null;
			try
			{
				jsonList = JsonConvert.DeserializeObject<List<TJson>>(json);
			}
			catch (Exception e)
			{
				Debug.LogError($"Failed parsing {typeof(TData).Name} list json: {json}, message: {e.Message}");
				return Array.Empty<TData>();
			}

			var result = new TData[jsonList.Count];
			for (var i = 0; i < jsonList.Count; i++)
			{
				result[i] = constructor(jsonList[i]);
			}
			return result;
		}
	}
}
