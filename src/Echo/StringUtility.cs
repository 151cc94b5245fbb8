/*
 * String, StringBuilder and input-field helpers. They cover a relative time label, JSON checks and
 * deserialization with optional decryption, and engine version comparison. They also cover
 * emptiness checks that treat a lone zero-width space as empty, a GUID-to-long conversion, and
 * in-place StringBuilder trimming and extraction.
 */
using System;
using System.Text;
using Echo.Shared.Api;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;

namespace Echo
{
    public static class StringUtility
    {
        public const string ZeroWidthSpace = "\u200B";

        public static string CreateTimeAgoString(this DateTime dateTime)
        {
            // The plural suffix follows the truncated value that is displayed, so 1.9 minutes
            // reads "1 minute ago".
            string Pluralize(double value) => (int)value == 1 ? "" : "s";
            // Both sides are compared in UTC; a time with Unspecified kind is treated as local by
            // ToUniversalTime.
            var timeSpan = DateTime.UtcNow - dateTime.ToUniversalTime();
            // Negative spans, from times ahead of now, return a fixed label. Weeks, months and
            // years use fixed 7, 30 and 365 day units, so 45 days gives "1 month ago" and 400 days
            // gives "1 year ago".
            if (timeSpan.TotalSeconds < 0)
                return "In the future";
            else if (timeSpan.TotalSeconds < 5)
                return "Just Now";
            else if (timeSpan.TotalSeconds < 60)
                return $"{(int)timeSpan.TotalSeconds} second{Pluralize(timeSpan.TotalSeconds)} ago";
            else if (timeSpan.TotalMinutes < 60)
                return $"{(int)timeSpan.TotalMinutes} minute{Pluralize(timeSpan.TotalMinutes)} ago";
            else if (timeSpan.TotalHours < 24)
                return $"{(int)timeSpan.TotalHours} hour{Pluralize(timeSpan.TotalHours)} ago";
            else if (timeSpan.TotalDays < 7)
                return $"{(int)timeSpan.TotalDays} day{Pluralize(timeSpan.TotalDays)} ago";
            else if (timeSpan.TotalDays < 30)
                return $"{(int)(timeSpan.TotalDays / 7)} week{Pluralize(timeSpan.TotalDays / 7)} ago";
            else if (timeSpan.TotalDays < 365)
                return $"{(int)(timeSpan.TotalDays / 30)} month{Pluralize(timeSpan.TotalDays / 30)} ago";
            else
                return $"{(int)(timeSpan.TotalDays / 365)} year{Pluralize(timeSpan.TotalDays / 365)} ago";
        }

        public static bool IsJsonString(this string s)
        {
            try
            {
                // Any parse failure returns false; bare values such as "42" or "true" also parse
                // and count as JSON.
                JToken.Parse(s);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static string Quote(this string text)
        {
            return "\"" + text + "\"";
        }

        public static bool AreEqualVersions(string lhsVersion, string rhsVersion)
        {
            // Engine versions may carry a custom build suffix, so it is stripped before parsing.
            static Version GetVersionWithoutBuildNumber(string version)
            {
                // First remove any build number that might exist after a 'b'.
                int buildNumberPos = version.IndexOf('b');
                // Everything from the first 'b' onward is dropped, so "2.1.0b3" becomes "2.1.0".
                if(buildNumberPos != -1) version = version.Substring(0, buildNumberPos);
                
                // Then remove any trailing '.' characters.
                if(version[version.Length - 1] == '.') version = version.Substring(0, version.Length - 1);

                Version newVersion;
                // If either side cannot be parsed, AreEqualVersions returns false instead of
                // throwing.
                return Version.TryParse(version, out newVersion) ? newVersion : null;
            }
            
            var leftVersion = GetVersionWithoutBuildNumber(lhsVersion);
            var rightVersion = GetVersionWithoutBuildNumber(rhsVersion);
            
            if (leftVersion == null || rightVersion == null) return false;

            // Version equality compares every component, so "1.2" and "1.2.0" are not equal.
            return leftVersion == rightVersion;
        }
        
        public static bool IsEmpty(this TMP_InputField inputField)
        {
            return IsInputFieldEmpty(inputField.text);
        }

        public static bool IsInputFieldEmpty(this string text)
        {
            // char.IsWhiteSpace does not count U+200B, so a field holding only that character
            // needs the explicit comparison.
            return text == string.Empty || string.IsNullOrWhiteSpace(text) || text == StringUtility.ZeroWidthSpace;
        }

        public static long FromGuidToInt64(this string guid)
        {
            // Takes the first eight bytes of the GUID's byte layout in machine byte order; the
            // other eight bytes are ignored.
            return BitConverter.ToInt64(Guid.Parse(guid).ToByteArray(), 0);
        }

        public static T FromJsonToObject<T>(this string json, bool encrypted = true)
        {
            if (encrypted)
            {
                // Encrypted input is expected by default; pass false for plain JSON.
                json = EncryptionUtility.DecryptString(json);
            }
            return JsonConvert.DeserializeObject<T>(json);
        }
        
        public static int LastIndexOf(this StringBuilder sb, char c)
        {
            for(int i = sb.Length - 1; i >= 0; i--)
            {
                if(sb[i] == c)
                {
                    return i;
                }
            }
            return -1;
        }

        public static bool ContainsWhiteSpace(this StringBuilder sb)
        {
            for(int i = 0; i < sb.Length; i++)
            {
                if(char.IsWhiteSpace(sb[i]))
                {
                    return true;
                }
            }
            return false;
        }

        public static StringBuilder TrimEnd(this StringBuilder sb, char trimChar)
        {
            if (sb == null || sb.Length == 0) 
                return sb;
            
            int end = sb.Length - 1;
            while (end >= 0 && sb[end] == trimChar)
            {
                --end;
            }
            if (end < sb.Length - 1)
            {
                // Shortening Length drops the trailing run of trimChar in place, and the same
                // builder is returned.
                sb.Length = end + 1;
            }
            return sb;
        }

        public static string Take(this StringBuilder sb,int startIndex, int length)
        {
            // Copies the range out and then removes it, so the builder shrinks by length
            // characters.
            string taken = sb.ToString(startIndex, length);
            sb.Remove(startIndex, length);
            return taken;
        }
        
    }
}
