/*
 * Static and extension helpers that convert parameter values between their stored JSON or
 * ParameterData form and the strings the create UI displays. Floats are formatted with the
 * invariant culture, so "1.5" is produced and read back the same way on any locale. Wildcard and
 * key-value labels have paired forward and reverse converters that return MISSING_DATA_TEXT when
 * no mapping exists. The rest map the behaviour dropdown to a bool, decide whether duration or
 * speed inputs apply, compute the value difference that feeds them, and choose the input field
 * configuration for each data type.
 */
using Echo.Scenario;
using Newtonsoft.Json.Linq;
using System.Globalization;
using TMPro;
using UnityEngine;
using static Echo.Scenario.ParameterUtility;

namespace Echo.Create.UI
{
    public static class CreateInputUtility
    {
        /// <summary>
        /// Reads fieldName as the C# type matching dataType. Unhandled types fall through to the
        /// literal "Missing Data".
        /// </summary>
        public static string GetTextForFieldValue(this ParameterData data, string fieldName, ParameterDataType dataType)
        {
            switch (dataType)
            {
                case ParameterDataType.FLOAT:
                    var floatValue = data.GetFieldValue<float>(fieldName);
                    return floatValue.ToString(CultureInfo.InvariantCulture);
                case ParameterDataType.INT:
                    var intValue = data.GetFieldValue<int>(fieldName);
                    return intValue.ToString();
                case ParameterDataType.BOOLEAN:
                    return data.GetStringRepresentationOfBoolean(fieldName);
                case ParameterDataType.STRING:
                    var stringValue = data.GetFieldValue<string>(fieldName);
                    return stringValue;
            }   
            return "Missing Data";
        }
        /// <summary>
        /// The data type comes from the default parameter, not from the token's own type, so the
        /// token is coerced to it. Booleans are rendered through GetStringRepresentationOfBoolean.
        /// </summary>
        public static string GetTextForFieldValue(this ConditionContent content, ParameterData defaultParameterData)
        {
            var dataType = defaultParameterData.GetParameterDataType();
            switch (dataType)
            {
                case ParameterDataType.FLOAT:
                    var floatValue = content.fieldValue.Value<float>();
                    return floatValue.ToString(CultureInfo.InvariantCulture);
                case ParameterDataType.INT:
                    var intValue = content.fieldValue.Value<int>();
                    return intValue.ToString();
                case ParameterDataType.BOOLEAN:                    
                    var boolValue = content.fieldValue.Value<bool>();
                    return defaultParameterData.GetStringRepresentationOfBoolean(boolValue);                    
                case ParameterDataType.STRING:
                    var stringValue = content.fieldValue.Value<string>();
                    return stringValue;
            }
            return "Missing Data";
        }
        /// <summary>
        /// Same conversion as the ConditionContent overload, but reads newEndValue.
        /// </summary>
        public static string GetTextForFieldValue(this ConditionActionData actionData, ParameterData defaultParameterData)
        {
            var dataType = defaultParameterData.GetParameterDataType();
            switch (dataType)
            {
                case ParameterDataType.FLOAT:
                    var floatValue = actionData.newEndValue.Value<float>();
                    return floatValue.ToString(CultureInfo.InvariantCulture);
                case ParameterDataType.INT:
                    var intValue = actionData.newEndValue.Value<int>();
                    return intValue.ToString();
                case ParameterDataType.BOOLEAN:                    
                    var boolValue = actionData.newEndValue.Value<bool>();
                    return defaultParameterData.GetStringRepresentationOfBoolean(boolValue);                    
                case ParameterDataType.STRING:
                    var stringValue = actionData.newEndValue.Value<string>();
                    return stringValue;
            }
            return "Missing Data";
        }
        /// <summary>
        /// Index 0 means false and 1 means true. Any other index throws IndexOutOfRangeException;
        /// GetBehaviourDropdownIndexFromBool is the inverse.
        /// </summary>
        public static bool GetUpdatesDefaultBehaviourFromDropdownIndex(int index)
        {
            switch(index)
            {
                case 0: return false;
                case 1: return true;
                default:
                    throw new System.IndexOutOfRangeException($"index {index} is out of range for updates default behaviour value.");
            }
        }
        public static int GetBehaviourDropdownIndexFromBool(bool updatesDefaultBehaviour)
        {
            return updatesDefaultBehaviour ? 1 : 0;
        }
        /// <summary>
        /// Only numbers that change continuously get a duration or speed input. A FLOAT that uses
        /// boolean float wildcards behaves as on/off, so it is excluded.
        /// </summary>
        public static bool GetInteractabilityForDurationOrSpeedInput(ParameterData defaultData, ParameterDataType dataType)
        {
            switch (dataType)
            {
                case ParameterDataType.FLOAT:
                    if (defaultData.UsesBooleanFloat())
                    {
                        return false;
                    }
                    return true;
                case ParameterDataType.INT:
                    return true;
                case ParameterDataType.BOOLEAN:
                    return false;
                case ParameterDataType.STRING:
                    return false;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Returns the absolute distance between start and end. FLOAT "2.5" to "1" gives 1.5, and
        /// INT "3" to "10" gives 7. Non-numeric types and boolean-float floats give 0. Text that
        /// does not parse makes Parse throw.
        /// </summary>
        public static float GetDifferenceBetweenStartAndEndValueText(ParameterData scenarioData, string startValueText, string endValueText, ParameterDataType dataType)
        {
            if (dataType == ParameterDataType.STRING || dataType == ParameterDataType.BOOLEAN)
            {
                return 0f;
            }
            else if (dataType == ParameterDataType.FLOAT)
            {
                if (scenarioData.UsesBooleanFloat())
                {
                    return 0f;
                }
                float startValue = float.Parse(startValueText, CultureInfo.InvariantCulture);
                float difference = float.Parse(endValueText, CultureInfo.InvariantCulture) - startValue;
                return Mathf.Abs(difference);
            }
            else if (dataType == ParameterDataType.INT)
            {
                int startValue = int.Parse(startValueText, CultureInfo.InvariantCulture);
                int difference = int.Parse(endValueText, CultureInfo.InvariantCulture) - startValue;
                return Mathf.Abs(difference);
            }
            else
            {
                return 0f;
            }
        }
        /// <summary>
        /// Only FLOAT produces a value, and only when the wildcards use boolean float. With stored
        /// float values, the ON and OFF labels map to them. Otherwise OFF maps to "0" and ON maps
        /// to "Infinity", the invariant form of PositiveInfinity. Any other label gives
        /// MISSING_DATA_TEXT.
        /// </summary>
        public static string ConvertWildCardTextToActualValue(this ParameterData scenarioData, ParameterDataType dataType, string text)
        {
            var wildcardValues = (JObject)scenarioData.fields[ParameterWildcards.WILDCARD_KEY];
            if (dataType == ParameterDataType.FLOAT)
            {
                if (!wildcardValues.UsesBooleanFloat())
                {
                    return MISSING_DATA_TEXT;
                }
                if (wildcardValues.UsesFloatWildcardValues())
                {
                    if (text == OFF_TEXT)
                    {
                        var actValue = wildcardValues[ParameterWildcards.FALSE_FLOAT_KEY].Value<float>();
                        return actValue.ToString(CultureInfo.InvariantCulture);
                    }
                    else if (text == ON_TEXT)
                    {
                        var actValue = wildcardValues[ParameterWildcards.TRUE_FLOAT_KEY].Value<float>();
                        return actValue.ToString(CultureInfo.InvariantCulture);
                    }
                }
                else
                {
                    if (text == OFF_TEXT)
                    {
                        float actValue = 0f;
                        return actValue.ToString(CultureInfo.InvariantCulture);
                    }
                    else if (text == ON_TEXT)
                    {
                        float actValue = float.PositiveInfinity;
                        return actValue.ToString(CultureInfo.InvariantCulture);
                    }
                }
                return MISSING_DATA_TEXT;
            }
            return MISSING_DATA_TEXT;
        }
        /// <summary>
        /// The label is used as a key. Float tokens are formatted with the invariant culture and
        /// string tokens are returned as they are. Other token types, including JSON integers,
        /// which Newtonsoft types as Integer, give MISSING_DATA_TEXT.
        /// </summary>
        public static string ConvertKeyValuePairTextToActualValue(this ParameterData defaultParameterData, string text)
        {
            JToken value;
            var pairs = (JObject)defaultParameterData.fields[ParameterKeyValuePairs.KEY_VALUE_PAIRS];
            if (!pairs.TryGetValue(text, out value))
            {
                return MISSING_DATA_TEXT;
            }
            switch (value.Type)
            {
                case JTokenType.Float:
                    var floatValue = value.Value<float>();
                    return floatValue.ToString(CultureInfo.InvariantCulture);
                case JTokenType.String:
                    var stringValue = value.Value<string>();
                    return stringValue;
                default:
                    return MISSING_DATA_TEXT;
            }
        }
        /// <summary>
        /// The reverse of ConvertWildCardTextToActualValue. Any non-FLOAT type, or an unmatched
        /// value, gives MISSING_DATA_TEXT.
        /// </summary>
        public static string ConvertActualValueToWildcardText(this ParameterData defaultParameterData, ParameterDataType dateType, string text)
        {
            switch (dateType)
            {
                case ParameterDataType.FLOAT:
                    var wildcardValues = (JObject)defaultParameterData.fields[ParameterWildcards.WILDCARD_KEY];
                    if (!wildcardValues.UsesBooleanFloat())
                    {
                        return MISSING_DATA_TEXT;
                    }
                    //Is either true or false float
                    if (wildcardValues.UsesFloatWildcardValues())
                    {
                        var falseFloatValue = wildcardValues[ParameterWildcards.FALSE_FLOAT_KEY].Value<float>();
                        // This is an exact string match against the invariant form, so "1.0" does
                        // not match a stored 1, which formats as "1". OFF is tested first, so it
                        // wins when both stored values are equal.
                        if (text == falseFloatValue.ToString(CultureInfo.InvariantCulture))
                        {
                            return OFF_TEXT;
                        }
                        var trueFloatValue = wildcardValues[ParameterWildcards.TRUE_FLOAT_KEY].Value<float>();
                        if (text == trueFloatValue.ToString(CultureInfo.InvariantCulture))
                        {
                            return ON_TEXT;
                        }
                    }
                    else
                    {
                        // Without stored floats, any text that parses to zero, such as "0.0",
                        // means OFF. ON needs the exact text "Infinity".
                        if(float.TryParse(text, out var value) && value == 0f)
                        {
                            return OFF_TEXT;
                        }
                        if (text == float.PositiveInfinity.ToString(CultureInfo.InvariantCulture))
                        {
                            return ON_TEXT;
                        }
                    }
                    return MISSING_DATA_TEXT;
                default:
                    return MISSING_DATA_TEXT;
            }
        }
        /// <summary>
        /// Walks the pairs in order and returns the key of the first match. Float tokens are
        /// compared numerically after an invariant parse, so "1.50" matches 1.5. String tokens must
        /// match exactly, and other token types are skipped.
        /// </summary>
        public static string ConvertActualValueToKeyValuePairText(this ParameterData defaultParameterData, string text)
        {
            var pairs = (JObject)defaultParameterData.fields[ParameterKeyValuePairs.KEY_VALUE_PAIRS];
            foreach(var pair in pairs)
            {
                var tokenType = pair.Value.Type;
                switch (tokenType)
                {
                    case JTokenType.Float:
                        {
                            var floatValue = pair.Value.Value<float>();
                            if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && floatValue == value)
                            {
                                return pair.Key;
                            }
                        }
                        break;
                    case JTokenType.String:
                        {
                            var stringValue = pair.Value.ToString();
                            if (stringValue == text)
                            {
                                return pair.Key;
                            }
                        }
                        break;
                }
            }
            return MISSING_DATA_TEXT;
        }
        /// <summary>
        /// True only for FLOAT parameters whose wildcards use boolean float and whose stored value
        /// is itself a boolean float.
        /// </summary>
        public static bool UsesWildcardValue(this ConditionContent content, ParameterData defaultParameterData, ParameterDataType dataType)
        {
            if (!defaultParameterData.fields.TryGetValue("wildcards", out var value))
            {
                return false;
            }
            var wildcards = (JObject)value;
            if (dataType == ParameterDataType.FLOAT)
            {
                var contentValue = content.fieldValue.Value<float>();
                return wildcards.UsesBooleanFloat() && contentValue.IsBooleanFloat();
            }
            return false;
        }
        /// <summary>
        /// Same test as the ConditionContent overload, applied to newEndValue.
        /// </summary>
        public static bool UsesWildcardValue(this ConditionActionData actionData, ParameterData defaultParameterData, ParameterDataType dataType)
        {
            if (!defaultParameterData.fields.TryGetValue("wildcards", out var value))
            {
                return false;
            }
            var wildcards = (JObject)value;
            if (dataType == ParameterDataType.FLOAT)
            {
                var actionFloat = actionData.newEndValue.Value<float>();
                return wildcards.UsesBooleanFloat() && actionFloat.IsBooleanFloat();
            }
            return false;
        }
        /// <summary>
        /// FLOAT gets a custom configuration with ScientificNotationValidator, INT gets
        /// IntegerNumber, and every other type gets Standard content.
        /// </summary>
        public static InputFieldConfiguration GetInputFieldConfiguration(this ParameterDataType dataType)
        {
            switch (dataType)
            {
                case ParameterDataType.FLOAT:
                    return InputFieldConfiguration.CreateCustom<ScientificNotationValidator>();                
                case ParameterDataType.INT:
                    return InputFieldConfiguration.CreateBasic(TMP_InputField.ContentType.IntegerNumber);
                case ParameterDataType.BOOLEAN:
                    return InputFieldConfiguration.CreateBasic(TMP_InputField.ContentType.Standard);
                case ParameterDataType.STRING:
                    return InputFieldConfiguration.CreateBasic(TMP_InputField.ContentType.Standard);
                default:
                    return InputFieldConfiguration.CreateBasic(TMP_InputField.ContentType.Standard);
            }
        }
    }
}
