using System;
using System.Globalization;
using Echo.Scenario;
using Newtonsoft.Json.Linq;

namespace Echo.Shared
{
    /// <summary>
    /// Reads, writes and compares the JSON values that parameters, conditions and actions exchange.
    /// </summary>
    public static class JValueUtility
    {
        /// <summary>
        /// Tries to convert the token to <typeparamref name="T"/>; false when the token is missing or of another kind.
        /// </summary>
        public static bool TryGetValue<T>(this JToken token, out T value)
        {
            value = default;

            if (token == null || token.Type == JTokenType.Null)
            {
                return false;
            }

            try
            {
                value = token.ToObject<T>();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the value into the target, creating the target when there is none yet.
        /// </summary>
        public static void SetValue(ref JValue target, object value)
        {
            if (value is JValue valueToken)
            {
                value = valueToken.Value;
            }

            if (target == null)
            {
                target = new JValue(value);
                return;
            }

            target.Value = value;
        }

        public static bool BoolValue(this JToken token)
        {
            return token != null && token.Type != JTokenType.Null && token.Value<bool>();
        }

        public static float FloatValue(this JToken token)
        {
            return token == null || token.Type == JTokenType.Null ? 0f : token.Value<float>();
        }

        public static long IntValue(this JToken token)
        {
            return token == null || token.Type == JTokenType.Null ? 0L : token.Value<long>();
        }

        public static string StringValue(this JToken token)
        {
            return token == null || token.Type == JTokenType.Null ? null : token.ToString();
        }

        /// <summary>
        /// Reads an enum written either as its number or as its name.
        /// </summary>
        public static T EnumValue<T>(this JToken token) where T : struct, Enum
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return default;
            }

            if (token.Type == JTokenType.String)
            {
                return (T)Enum.Parse(typeof(T), token.ToString(), true);
            }

            return (T)Enum.ToObject(typeof(T), token.Value<long>());
        }

        /// <summary>
        /// Parses a value typed in an inspector or editor into the JSON value type it represents:
        /// a boolean, an integer, a float or otherwise a string.
        /// </summary>
        public static JValue ParseToParameterDataType(string value)
        {
            if (bool.TryParse(value, out bool boolValue))
            {
                return new JValue(boolValue);
            }

            if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long intValue))
            {
                return new JValue(intValue);
            }

            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float floatValue))
            {
                return new JValue(floatValue);
            }

            return new JValue(value);
        }

        /// <summary>
        /// Parses a value into the JSON value of the given parameter data type.
        /// </summary>
        public static JValue ParseToParameterDataType(string value, ParameterDataType dataType)
        {
            switch (dataType)
            {
                case ParameterDataType.FLOAT:
                    return new JValue(ParameterUtility.ParseFloatText(value));
                case ParameterDataType.INT:
                    return new JValue(ParameterUtility.ParseIntText(value));
                case ParameterDataType.BOOLEAN:
                    return new JValue(ParameterUtility.ParseBoolText(value));
                default:
                    return new JValue(value);
            }
        }

        /// <summary>
        /// Compares two values: numbers as floats (with the parameter tolerance), other values by their text.
        /// </summary>
        public static bool CompareValues(this JToken lhs, JValue rhs, ComparisonOperator comparisonOperator)
        {
            if (IsEmpty(lhs) || IsEmpty(rhs))
            {
                bool bothEmpty = IsEmpty(lhs) && IsEmpty(rhs);
                switch (comparisonOperator)
                {
                    case ComparisonOperator.EQUALS:
                        return bothEmpty;
                    case ComparisonOperator.NOT_EQUALS:
                        return !bothEmpty;
                    default:
                        return false;
                }
            }

            if (IsNumber(lhs) && IsNumber(rhs))
            {
                return ParameterUtility.CompareFloatValues(lhs.Value<float>(), rhs.Value<float>(), comparisonOperator);
            }

            int comparison = string.CompareOrdinal(ToText(lhs), ToText(rhs));
            switch (comparisonOperator)
            {
                case ComparisonOperator.EQUALS:
                    return comparison == 0;
                case ComparisonOperator.NOT_EQUALS:
                    return comparison != 0;
                case ComparisonOperator.GREATER_THAN:
                    return comparison > 0;
                case ComparisonOperator.LESS_THAN:
                    return comparison < 0;
                case ComparisonOperator.GREATER_THAN_OR_EQUAL_TO:
                    return comparison >= 0;
                case ComparisonOperator.LESS_THAN_OR_EQUAL_TO:
                    return comparison <= 0;
                default:
                    throw new ArgumentOutOfRangeException(nameof(comparisonOperator), comparisonOperator, null);
            }
        }

        /// <summary>
        /// Compares the current value of a parameter with a condition's field value. An equality also holds when the
        /// value passed the field value since the last evaluation, so a value that moves over time can't skip it.
        /// </summary>
        public static bool CompareValues(JValue lastValueAfterEvaluation, JValue currentValue, JToken fieldValue, ComparisonOperator comparisonOperator)
        {
            if (comparisonOperator == ComparisonOperator.EQUALS && fieldValue is JValue target)
            {
                return CrossesOrEquals(lastValueAfterEvaluation, currentValue, target);
            }

            return CompareValues(currentValue, fieldValue as JValue, comparisonOperator);
        }

        /// <summary>
        /// True when the current value equals the target, or when the target lies between the previous and the
        /// current value.
        /// </summary>
        public static bool CrossesOrEquals(JValue previousValue, JValue currentValue, JValue targetValue)
        {
            if (CompareValues(currentValue, targetValue, ComparisonOperator.EQUALS))
            {
                return true;
            }

            if (IsEmpty(previousValue) || !IsNumber(previousValue) || !IsNumber(currentValue) || !IsNumber(targetValue))
            {
                return false;
            }

            float previous = previousValue.Value<float>();
            float current = currentValue.Value<float>();
            float target = targetValue.Value<float>();

            return (previous < target && target < current) || (current < target && target < previous);
        }

        /// <summary>
        /// Adds a value to this one: numbers are summed (an integer stays an integer), text is appended.
        /// </summary>
        public static JValue Add(this JValue lhs, JValue rhs)
        {
            if (lhs.Type == JTokenType.Integer && rhs.Type == JTokenType.Integer)
            {
                return new JValue(lhs.Value<long>() + rhs.Value<long>());
            }

            if (IsNumber(lhs) && IsNumber(rhs))
            {
                return new JValue(lhs.Value<float>() + rhs.Value<float>());
            }

            return new JValue(ToText(lhs) + ToText(rhs));
        }

        /// <summary>
        /// Subtracts a number from this one (an integer stays an integer).
        /// </summary>
        public static JValue Subtract(this JValue lhs, JValue rhs)
        {
            if (lhs.Type == JTokenType.Integer && rhs.Type == JTokenType.Integer)
            {
                return new JValue(lhs.Value<long>() - rhs.Value<long>());
            }

            return new JValue(lhs.Value<float>() - rhs.Value<float>());
        }

        private static bool IsEmpty(JToken token)
        {
            return token == null || token.Type == JTokenType.Null;
        }

        private static bool IsNumber(JToken token)
        {
            return token.Type == JTokenType.Float || token.Type == JTokenType.Integer;
        }

        private static string ToText(JToken token)
        {
            return token is JValue value ? Convert.ToString(value.Value, CultureInfo.InvariantCulture) : token.ToString();
        }
    }
}
