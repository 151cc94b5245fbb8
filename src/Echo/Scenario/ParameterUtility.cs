using System;
using System.Globalization;
using System.Linq;
using Echo.Shared;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Newtonsoft.Json;

namespace Echo.Scenario
{
	/// <summary>
	/// Contains utility methods to evaluate values and process parameter information
	/// </summary>
	public static class ParameterUtility
	{
		private const float PARAMETER_FLOAT_COMPARE_TOLERANCE = 0.01f;
		public const string MISSING_DATA_TEXT = "Missing Data";
		public const string ON_TEXT = ParameterEnumValues.DEFAULT_TRUE;
		public const string OFF_TEXT = ParameterEnumValues.DEFAULT_FALSE;
		
		/// <summary>
		/// Gets the duration of the provided action instance based on its type.
		/// </summary>
		public static float GetDuration(this ParameterAction actionInstance)
		{
			switch (actionInstance)
			{
				case FallbackAction fallbackActionInstance:
					return fallbackActionInstance.data.duration;
				
				case ScenarioAction scenarioActionInstance:
					return scenarioActionInstance.IsDelayed ? scenarioActionInstance.data.delay : scenarioActionInstance.data.duration;
				
				case ConditionAction conditionActionInstance:
					return conditionActionInstance.IsDelayed ? conditionActionInstance.data.delay : conditionActionInstance.data.duration;
				
				default:
					Debug.LogWarning($"Action instance type not recognized. Type: {actionInstance.GetType()}");
					return 0f;
			}
		}
		
		/// <summary>
		/// Gets the actively relevant action time of the provided action instance based on its type. This accounts for delays.
		/// </summary>
		public static float GetRelevantActionTime(this ParameterAction actionInstance)
		{
			switch (actionInstance)
			{
				case ConditionAction conditionActionInstance:
					return conditionActionInstance.IsDelayed ? conditionActionInstance.currentDelayTime : conditionActionInstance.currentActionTime;
				
				case FallbackAction fallbackActionInstance:
					return fallbackActionInstance.currentActionTime;
				
				case ScenarioAction scenarioActionInstance:
					return scenarioActionInstance.IsDelayed ? scenarioActionInstance.currentDelayTime : scenarioActionInstance.currentActionTime;
				
				default:
					Debug.LogWarning($"Action instance type not recognized. Type: {actionInstance.GetType()}");
					return 0f;
			}
		}
		
		/// <summary>
		/// Checks if the provided <see cref="ChangeType"/> represents a value change type.
		/// </summary>
		public static bool IsValueChangeType(this ChangeType type)
		{
			return type == ChangeType.INIT_SCENARIO_VALUE || 
			       type == ChangeType.SCENARIO_VALUE ||
			       type == ChangeType.USER_VALUE ||
			       type == ChangeType.INTERPOLATION_VALUE ||
			       type == ChangeType.LOCAL_GUIDE_VALUE ||
			       type == ChangeType.LOCAL_EXPLORE_VALUE;
		}
		
		/// <summary>
		/// Checks if the provided <see cref="ChangeType"/> represents an action change type.
		/// </summary>
		public static bool IsActionChangeType(this ChangeType type)
		{
			return type == ChangeType.SCENARIO_ACTION ||
			       type == ChangeType.CONDITION_ACTION ||
			       type == ChangeType.USER_ACTION ||
			       type == ChangeType.FALLBACK_ACTION;
		}
		
		/// <summary>
		/// Checks if the provided <see cref="ChangeType"/> represents a local change type.
		/// </summary>
		public static bool IsLocalChange(this ChangeType type)
		{
			return type == ChangeType.LOCAL_GUIDE_VALUE || 
			       type == ChangeType.LOCAL_EXPLORE_VALUE ||
			       type == ChangeType.INTERPOLATION_VALUE;
		}
		
		/// <summary>
		/// Checks if the provided <see cref="ChangeType"/> represents a value change type that can be evaluated from a scenario or user perspective.
		/// </summary>
		public static bool IsEvaluatableChange(this ChangeType type)
		{
			return type == ChangeType.SCENARIO_VALUE ||
			       type == ChangeType.USER_VALUE ||
			       type == ChangeType.INTERPOLATION_VALUE ||
			       type == ChangeType.LOCAL_GUIDE_VALUE;
		}

		/// <summary>
		/// Gets the parameter data contained within the interactable data based on the provided parameter title.
		/// </summary>
		public static bool GetDataFromInteractableData(InteractableData data, string parameterTitle, out ParameterData parameterData)
		{
			parameterData = default;
			
			// find the default data
			var defaultParameterList = data.interactableContent.parameters;
			if (defaultParameterList == null) return false;
			
			for (var i = 0; i < defaultParameterList.Count; i++)
			{
				if (defaultParameterList[i].title != parameterTitle) continue;
				parameterData = defaultParameterList[i];
				return true;
			}

			return false;
		}
		
		/// <summary>
		/// Gets the parameter data for the provided parameter instance.
		/// </summary>
		public static bool GetDataFromInteractableContent(ParameterInstance parameter, InteractableContent content, out ParameterData parameterData)
		{
			parameterData = default;

			// Find the default data
			var defaultParameterList = content.parameters;
			for (var i = 0; i < defaultParameterList.Count; i++)
			{
				if (defaultParameterList[i].title != parameter.Title) continue;
				parameterData = defaultParameterList[i];
				return true;
			}

			return false;
		}
		
		/// <summary>
		/// Parses a text into a <see cref="float"/>, including decimals.
		/// </summary>
		public static float ParseFloatText(string text)
		{
			return float.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var result) ? result : 0f;
		}
		
		/// <summary>
		/// Parses a text into a <see cref="decimal"/>, including decimals.
		/// </summary>
		public static decimal ParseDecimalText(string text)
		{
			return decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var result) ? result : 0.0M;
		}
		
		/// <summary>
		/// Parses a text into an <see cref="int"/>, excluding decimals.
		/// </summary>
		public static int ParseIntText(string text)
		{
			if (text.Length == 0) return 0;
			return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : 0;
		}
		
		/// <summary>
		/// Parses a text into a <see cref="bool"/>.
		/// </summary>
		public static bool ParseBoolText(string text)
		{
			if (text.Length == 0) return false;
			return bool.TryParse(text, out var result) && result;
		}

		/// <summary>
		/// Determines if the user is able to define their own value of the parameter via this particular 'generate user values' flag.
		/// </summary>
		public static bool GeneratesUserValues(this ParameterData defaultData)
		{
			if (!defaultData.fields.TryGetValue("generatesUserValues", out var flagValue)) return false;
			return flagValue.BoolValue();
		}
		
		/// <summary>
		/// Checks if the <see cref="ParameterData"/> uses a boolean float.
		/// </summary>
		public static bool UsesBooleanFloat(this ParameterData scenarioData)
		{
			if (!scenarioData.fields.TryGetValue("wildcards", out var wildcards)) return false;
			return ParameterWildcards.UsesBooleanFloat((JObject)wildcards);
		}
		
		/// <summary>
		/// Checks if the <see cref="ParameterData"/> uses any wildcard configurations.
		/// </summary>
		public static bool UsesWildcardConfiguration(this ParameterData defaultData)
		{
			if (!defaultData.fields.TryGetValue("wildcards", out var wildcards)) return false;

			// Within wildcard configurations, only the boolean float wildcard is currently supported
			if (ParameterWildcards.UsesBooleanFloat((JObject)wildcards)) return true;

			/* No known wildcard is used
			 * (or no wildcard). */
			return false;
		}
		
		/// <summary>
		/// Checks if the <see cref="ParameterData"/> uses a key value pair configuration.
		/// </summary>
		public static bool UsesKeyValuePairConfiguration(this ParameterData defaultData)
		{
			return defaultData.fields.ContainsKey("keyvaluepairs");
		}
		
		/// <summary>
		/// Checks if the <see cref="ParameterData"/> uses enum values.
		/// </summary>
		public static bool UsesEnumValues(this ParameterData defaultData)
		{
			return defaultData.fields.ContainsKey("enumvalues");
		}
		
		/// <summary>
		/// Gets the enum values.
		/// </summary>
		public static string[] GetEnumValues(this ParameterData defaultData)
		{
			var jsonArray = (JArray)defaultData.fields["enumvalues"];
			var enumValues = new string[jsonArray.Count];
			
			for (var i = 0; i < enumValues.Length; i++)
			{
				var jsonValue = (JValue)jsonArray[i];
				enumValues[i] = jsonValue.ToString();
			}
			
			return enumValues;
		}
		
		/// <summary>
		/// Gets the dropdown options based on the wildcards configuration.
		/// </summary>
		public static string[] GetWildcardDropdownOptions(this ParameterData defaultParameterData, ParameterDataType dataType)
		{
			var parameterConfiguration = (JObject)defaultParameterData.fields["wildcards"];

			switch (dataType)
			{
				case ParameterDataType.FLOAT:
					return ParameterWildcards.UsesBooleanFloat(parameterConfiguration) ? ParameterEnumValues.DEFAULT_BOOLEAN_VALUES : new[] { "Missing Data" };
				
				default:
					return new [] { "Missing Data" };
			}
		}
		
		/// <summary>
		/// Gets the dropdown options based on the key value pair configuration.
		/// </summary>
		public static string[] GetKeyValuePairDropdownOptions(this ParameterData defaultParameterData)
		{
			var jArray = (JObject)defaultParameterData.fields["keyvaluepairs"];
			return jArray.Properties().Select(p => p.Name).ToArray();
		}
		
		/// <summary>
		/// Tries to clamp the provided float value based on the provided parameter data.
		/// </summary>
		public static bool TryClampValue(this ParameterData defaultData, float value, out float result)
		{
			result = value;
			
			if (!defaultData.fields.TryGetValue("minValue", out var minValue) |  !defaultData.fields.TryGetValue("maxValue", out var maxValue))
			{
				// No min or no max
				return false;
			}
			
			var defaultMinValue = minValue.FloatValue();
			if (value < defaultMinValue)
			{
				result = defaultMinValue;
				return true;
			}
			
			var defaultMaxValue = maxValue.FloatValue();
			if (value > defaultMaxValue)
			{
				result = defaultMaxValue;
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// Tries to clamp the provided <see cref="decimal"/> value based on the provided parameter data.
		/// </summary>
		public static bool TryClampValue(this ParameterData defaultData, decimal value, out decimal result)
		{
			result = value;
			
			if (!defaultData.fields.TryGetValue("minValue", out var minValue) | !defaultData.fields.TryGetValue("maxValue", out var maxValue))
			{
				// No min or no max
				return false;
			}
			
			var defaultMinValue = minValue.Value<decimal>();
			if (value < defaultMinValue)
			{
				result = defaultMinValue;
				return true;
			}
			
			var defaultMaxValue = maxValue.Value<decimal>();
			if (value > defaultMaxValue)
			{
				result = defaultMaxValue;
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// Tries to clamp the provided <see cref="int"/> value based on the provided parameter data.
		/// If returning TRUE, then the result will be different from the provided value.
		/// </summary>
		public static bool TryClampValue(this ParameterData defaultData, int value, out int result)
		{
			result = value;
			
			if (!defaultData.fields.TryGetValue("minValue", out var minValue) | !defaultData.fields.TryGetValue("maxValue", out var maxValue))
			{
				// No min or no max
				return false;
			}
			
			var defaultMinValue = minValue.IntValue();
			if (value < defaultMinValue)
			{
				result = (int)defaultMinValue;
				return true;
			}
			
			var defaultMaxValue = maxValue.IntValue();
			if (value > defaultMaxValue)
			{
				result = (int)defaultMaxValue;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Sets the value of the provided field name.
		/// </summary>
		public static void SetFieldValue(this ParameterData data, string fieldName, object value)
		{
			try
			{
				data.fields[fieldName] = new JValue(value);
			}
			catch (Exception e)
			{
				Debug.LogError($"Error setting field value. field: {fieldName}, parameter:{data.title}. Error: {e.Message}");
			}
		}
		
		/// <summary>
		/// Gets the <see cref="ParameterData"/>'s default value JToken.
		/// </summary>
		public static JValue GetDefaultJValue(this ParameterData defaultData, ParameterDataType dataType)
		{
			try
			{
				var defaultValueToken = defaultData.fields["defaultValue"];
				var defaultValue = dataType switch
				{
					ParameterDataType.FLOAT => new JValue(defaultValueToken.FloatValue()),
					ParameterDataType.INT => new JValue(defaultValueToken.IntValue()),
					ParameterDataType.BOOLEAN => new JValue(defaultValueToken.BoolValue()),
					ParameterDataType.STRING => new JValue(defaultValueToken.ToString()),
					_ => throw new ArgumentOutOfRangeException(nameof(dataType), dataType, null)
				};
				
				return defaultValue;
			}
			catch (Exception e)
			{
				Debug.LogError($"Error parsing default value. parameter: {defaultData.title}, Error: {e.Message}");
				return null;
			}
		}

		/// <summary>
		/// Gets the default duration of all state-based changes of the <see cref="ParameterDataType"/>.
		/// </summary>
		public static float GetDefaultFallbackDuration(ParameterDataType dataType)
		{
			return dataType == ParameterDataType.FLOAT ? 1f : 0f;
		}
		
		/// <summary>
		/// Gets the value of the provided field name.
		/// </summary>
		public static T GetFieldValue<T>(this ParameterData data, string fieldName)
		{
			try
			{
				return data.fields[fieldName].Value<T>();
			}
			catch (Exception e)
			{
				Debug.LogError($"Error parsing field value. field: {fieldName}, parameter:{data.title}, fields: {data.fields}. Error: {e.Message}");
				return default;
			}
		}
		
		/// <summary>
		/// Gets the start value of the <see cref="ScenarioActionData"/>.
		/// </summary>
		public static T GetStartValue<T>(this ScenarioActionData data)
		{
			try
			{
				return data.startValue.Value<T>();
			}
			catch (Exception e)
			{
				Debug.LogError($"Error parsing start value. parameter: {data.parameterTitle}, interactable: {data.interactableIdentifier}. Error: {e.Message}");
				return default;
			}
		}
		
		/// <summary>
		/// Gets the end value of the <see cref="ScenarioActionData"/>.
		/// </summary>
		public static T GetEndValue<T>(this ScenarioActionData data)
		{
			try
			{
				return data.endValue.Value<T>();
			}
			catch (Exception e)
			{
				Debug.LogError($"Error parsing end value. parameter: {data.parameterTitle}, interactable: {data.interactableIdentifier}. Error: {e.Message}");
				return default;
			}
		}
		
		/// <summary>
		/// Gets the new end value of the <see cref="ConditionAction"/>.
		/// </summary>
		public static T GetNewEndValue<T>(this ConditionActionData data)
		{
			try
			{
				return data.newEndValue.Value<T>();
			}
			catch (Exception e)
			{
				Debug.LogError($"Error parsing end value. parameter: {data.parameterTitle}, interactable: {data.interactableIdentifier}. Error: {e.Message}");
				return default;
			}
		}
		
		/// <summary>
		/// Gets the new end value of the <see cref="FallbackActionData"/>.
		/// </summary>
		public static T GetNewEndValue<T>(this FallbackActionData data)
		{
			try
			{
				return data.newEndValue.Value<T>();
			}
			catch (Exception e)
			{
				Debug.LogError($"Error parsing end value. parameter: {data.newEndValue}. Error: {e.Message}");
				return default;
			}
		}

		/// <summary>
		/// Gets the string version ('Aan/Uit' or 'Uit/Aan') of the provided boolean field name
		/// </summary>
		public static string GetStringRepresentationOfBoolean(this ParameterData defaultData, string fieldName)
		{
			var boolValue = GetFieldValue<bool>(defaultData, fieldName);
			return GetStringRepresentationOfBoolean(defaultData, boolValue);
		}

		/// <summary>
		/// Gets the string version ('Aan/Uit' or 'Uit/Aan') of the provided boolean value
		/// </summary>
		public static string GetStringRepresentationOfBoolean(this ParameterData defaultData, bool value)
		{
			string StringRepresentation(string falseString, string trueString) => value ? trueString : falseString;
			
			// Try to use the enumvalues
			if (defaultData.fields.TryGetValue("enumvalues", out var semanticsToken))
			{
				var semanticsArray = (JArray)semanticsToken;
				if (semanticsArray.Count != 2)
				{
					Debug.LogError($"Error parsing boolean representation. Enum value count is not 2. parameter: {defaultData.title}");
					return StringRepresentation("Aan", "Uit");
				}

				var semantic1 = semanticsArray[0].ToString();
				var semantic2 = semanticsArray[1].ToString();

				return StringRepresentation(semantic1, semantic2);
			}
			
			return StringRepresentation("Uit", "Aan");
		}
		
		/// <summary>
		/// Gets the boolean value of the string representation ('Aan/Uit' or 'Uit/Aan'), based on the provided <see cref="ParameterData"/>.
		/// </summary>
		public static bool GetBooleanRepresentationOfString(this ParameterData defaultData, string stringValue)
		{
			// Try to use the enumvalues
			if (defaultData.fields.TryGetValue("enumvalues", out var semanticsToken))
			{
				var semanticsArray = (JArray)semanticsToken;
				if (semanticsArray.Count != 2)
				{
					Debug.LogError($"Error parsing boolean representation. Enum value count is not 2. parameter: {defaultData.title}");
					return false;
				}

				var semantic1 = semanticsArray[0].ToString();
				var semantic2 = semanticsArray[1].ToString();

				if (stringValue == semantic2) return true;
				if (stringValue == semantic1) return false;

				Debug.LogError($"Error parsing boolean representation. String value is not '{semantic1}' or '{semantic2}'. parameter: {defaultData.title}, value: {stringValue}");
				return false;
			}

			if (stringValue == "Aan") return true;
			if (stringValue == "Uit") return false;
			
			Debug.LogError($"Error parsing boolean representation. String value is not 'Aan' or 'Uit'. parameter: {defaultData.title}, value: {stringValue}");
			return false;
		}
		
		/// <summary>
		/// Indicates if the provided <see cref="ParameterDataType"/> supports an increasing value concept.
		/// </summary>
		public static bool AllowsForIncrease(this ParameterDataType dataType)
		{
			return dataType is ParameterDataType.INT or ParameterDataType.FLOAT or ParameterDataType.STRING;
		}
		
		/// <summary>
		/// Indicates if the provided <see cref="ParameterDataType"/> supports an decreasing value concept.
		/// </summary>
		public static bool AllowsForDecrease(this ParameterDataType dataType)
		{
			return dataType is ParameterDataType.INT or ParameterDataType.FLOAT;
		}
		
		/// <summary>
		/// Gets the <see cref="ParameterDataType"/> of the provided data.
		/// </summary>
		public static ParameterDataType GetParameterDataType(this ParameterData defaultData)
		{
			try
			{
				return defaultData.fields["dataType"].EnumValue<ParameterDataType>();
			}
			catch (Exception e)
			{
				Debug.LogError($"Error parsing data type. parameter: {defaultData.title}, Error: {e.Message}");
				return ParameterDataType.FLOAT;
			}
		}
		
		/// <summary>
		/// Gets the 'configurable' flag of the provided data.
		/// </summary>
		public static bool GetConfigurable(this ParameterData defaultData)
		{
			try
			{
				return defaultData.fields["configurable"].BoolValue();
			}
			catch (Exception e)
			{
				Debug.LogError($"Error parsing configurable. parameter: {defaultData.title}, Error: {e.Message}");
				return false;
			}
		}
		
		/// <summary>
		/// Gets the 'uses media browser' flag of the provided data.
		/// </summary>
		public static bool GetUsesMediaBrowser(this ParameterData defaultData)
		{
			return defaultData.GetMediaUsage() != ParameterMediaUsage.NONE;
		}
		
		/// <summary>
		/// Gets the <see cref="ParameterMediaUsage"/> of the provided data.
		/// </summary>
		public static ParameterMediaUsage GetMediaUsage(this ParameterData defaultData)
		{
			try
			{
				return defaultData.fields["mediaUsage"].EnumValue<ParameterMediaUsage>();
			}
			catch (Exception e)
			{
				Debug.LogError($"Error parsing media usage. parameter: {defaultData.title}, Error: {e.Message}");
				return ParameterMediaUsage.NONE;
			}
		}
		
		/// <summary>
		/// Gets the localized string value of the provided <see cref="float"/> value and <see cref="FloatTextOptions"/>.
		/// </summary>
		public static string GetFloatText(float value, FloatTextOptions options)
		{
			// If the absolute value is used, remove the negative sign
			if (options.useAbsoluteValue && value < 0)
			{
				value = -value;
			}
			
			// If a custom string format is defined, use it and return
			if (options.useCustomStringFormat)
			{
				return value.ToString(options.customStringFormat, CultureInfo.InvariantCulture);
			}
			
			// Otherwise, use the standard format
			var format = options.removeDecimalDot ? "F0" : $"F{options.decimals}";

			var output = value.ToString(format, CultureInfo.InvariantCulture);
			
			// If the decimal dot should be removed, remove it
			if (options.removeDecimalDot)
			{
				output = output.Replace(".", "");
			}
			
			return output;
		}
		
		/// <summary>
		/// Compares the two provided float values based on the provided comparison operator.
		/// </summary>
		public static bool CompareFloatValues(float lhs, float rhs, ComparisonOperator comparisonOperator)
		{
			switch (comparisonOperator)
			{
				case ComparisonOperator.EQUALS:
				{
					// Special case for infinity.
					if (float.IsPositiveInfinity(lhs) && float.IsPositiveInfinity(rhs))
					{
						return true;
					}
					
					return Math.Abs(lhs - rhs) < PARAMETER_FLOAT_COMPARE_TOLERANCE;
				}

				case ComparisonOperator.NOT_EQUALS: return Math.Abs(lhs - rhs) > PARAMETER_FLOAT_COMPARE_TOLERANCE;

				case ComparisonOperator.GREATER_THAN: return lhs > rhs;
				
				case ComparisonOperator.LESS_THAN: return lhs < rhs;
				
				case ComparisonOperator.GREATER_THAN_OR_EQUAL_TO: return lhs >= rhs;
				
				case ComparisonOperator.LESS_THAN_OR_EQUAL_TO: return lhs <= rhs;
				
				default:
					throw new ArgumentOutOfRangeException();
			}
		}
		
		/// <summary>
		/// Scales the provided float value according to the provided method and min/max values.
		/// </summary>
		public static float ScaleFloat(FloatInstance instance, ScalingMethod method, float componentMin, float componentMax)
		{
			switch (method)
			{
				case ScalingMethod.LINEAR:
					return ScaleFloatLinear(instance, componentMin, componentMax);
				
				case ScalingMethod.LOGARITHMIC:
					return ScaleFloatLogarithmic(instance, componentMin, componentMax);
			}
			
			return 0f;
		}

		/// <summary>
		/// Scales the provided float value logarithmically according to the provided min/max values.
		/// </summary>
		public static float ScaleFloatLogarithmic(FloatInstance instance, float componentMin, float componentMax)
		{
			var min = instance.minValue;
			var max = instance.maxValue;
			var value = instance.currentValue;
			
			var useValue = value == 0 ? 0f : Mathf.Log10(value);
			var useMin = min == 0 ? 0f : Mathf.Log10(min);
			var useMax = max == 0 ? 0f : Mathf.Log10(max);

			return ((useValue - useMin) / (useMax - useMin)) * (componentMax - componentMin) + componentMin;
		}
		
		/// <summary>
		/// Scales the provided float value linearly according to the provided min/max values.
		/// </summary>
		public static float ScaleFloatLinear(FloatInstance instance, float componentMin, float componentMax)
		{
			var min = instance.minValue;
			var max = instance.maxValue;
			var value = instance.currentValue;

			var v = Mathf.InverseLerp(min, max, value);
			return Mathf.Lerp(componentMin, componentMax, v);
		}
		
		/// <summary>
		/// Scales the provided float value segmented according to the provided <see cref="InstanceGraphicValueSegment"/> instances.
		/// </summary>
		public static float ScaleFloatSegmented(float value, InstanceGraphicValueSegment[] segments)
		{
			bool IsBetween(double valueToCheck, double lowerBound, double upperBound) => valueToCheck >= Math.Min(lowerBound, upperBound)
			                                                               && valueToCheck <= Math.Max(lowerBound, upperBound);
			
			foreach (var segment in segments)
			{
				var gvSegments = segment.values;
				
				for (var i = 0; i < gvSegments.Length; i++)
				{
					var curSegment = gvSegments[i];
					
					if (i + 1 == gvSegments.Length) continue;
					
					var nextSegment = gvSegments[i + 1];
					var isBetween = IsBetween(value, curSegment.instanceValue, nextSegment.instanceValue);

					if (!isBetween) continue;
					
					var segmentComponentStart = curSegment.graphicValue;
					var segmentComponentDiff = nextSegment.graphicValue - segmentComponentStart;
					
					var segmentInstanceValueDiff = Mathf.InverseLerp(curSegment.instanceValue, nextSegment.instanceValue, value);
					
					var diffedValue = segmentComponentDiff * segmentInstanceValueDiff;
					var finalValue = segmentComponentStart + diffedValue;

					return finalValue;
				}
			}
			
			return value;
		}
		
		/// <summary>
		/// Converts a <see cref="Vector2"/> to a string.
		/// </summary>
		public static string Vector2ToString(this Vector2 vector)
		{
			var x = vector.x.ToString(CultureInfo.InvariantCulture);
			var y = vector.y.ToString(CultureInfo.InvariantCulture);
			
			return $"{x},{y}";
		}
		
		/// <summary>
		/// Converts a comma-separated string to a <see cref="Vector2"/>.
		/// </summary>
		public static Vector2 StringToVector2(string vectorString)
		{
			if (string.IsNullOrEmpty(vectorString)) return default;
			
			var parts = vectorString.Split(",");
			
			Vector2 vector;
			vector.x = float.Parse(parts[0], CultureInfo.InvariantCulture);
			vector.y = float.Parse(parts[1], CultureInfo.InvariantCulture);
			
			return vector;
		}
		
		/// <summary>
		/// Converts a <see cref="Vector3"/> to a string.
		/// </summary>
		public static string Vector3ToString(Vector3 vector)
		{
			var x = vector.x.ToString(CultureInfo.InvariantCulture);
			var y = vector.y.ToString(CultureInfo.InvariantCulture);
			var z = vector.z.ToString(CultureInfo.InvariantCulture);
			
			return $"{x},{y},{z}";
		}
		
		/// <summary>
		/// Converts a comma-separated string to a <see cref="Vector3"/>.
		/// </summary>
		public static Vector3 StringToVector3(string vectorString)
		{
			if (string.IsNullOrEmpty(vectorString)) return default;
			
			var parts = vectorString.Split(",");
			
			Vector3 vector;
			vector.x = float.Parse(parts[0], CultureInfo.InvariantCulture);
			vector.y = float.Parse(parts[1], CultureInfo.InvariantCulture);
			vector.z = float.Parse(parts[2], CultureInfo.InvariantCulture);
			
			return vector;
		}
		
		/// <summary>
		/// Converts a <see cref="Rect"/> to a string.
		/// </summary>
		public static string RectToString(Rect rect)
		{
			var x = rect.x.ToString(CultureInfo.InvariantCulture);
			var y = rect.y.ToString(CultureInfo.InvariantCulture);
			var width = rect.width.ToString(CultureInfo.InvariantCulture);
			var height = rect.height.ToString(CultureInfo.InvariantCulture);
			
			return $"{x},{y},{width},{height}";
		}
		
		/// <summary>
		/// Converts a comma-separated string to a <see cref="Rect"/>.
		/// </summary>
		public static Rect StringToRect(string rectString)
		{
			if (string.IsNullOrEmpty(rectString)) return default;
			
			var parts = rectString.Split(",");
			return new Rect
			{
				x = float.Parse(parts[0], CultureInfo.InvariantCulture),
				y = float.Parse(parts[1], CultureInfo.InvariantCulture),
				width = float.Parse(parts[2], CultureInfo.InvariantCulture),
				height = float.Parse(parts[3], CultureInfo.InvariantCulture)
			};
		}
		
		/// <summary>
		/// Gets the first configurable parameter from the provided list of parameters starting at the provided index.
		/// </summary>
		public static ParameterData GetFirstConfigurableParameter(this System.Collections.Generic.List<ParameterData> parameters, int startIndex = 0)
		{
			for (var i = startIndex; i < parameters.Count; i++)
			{
				if (!parameters[i].GetConfigurable()) continue;
				
				return parameters[i];
			}
			
			return default;
		}
	}
}
