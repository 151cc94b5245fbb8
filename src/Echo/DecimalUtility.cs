/*
 * Breaks a long block of text into paragraphs by inserting a blank line after chosen sentence
 * ends. Alinealize walks the text in windows between minThreshold and maxThreshold characters past
 * the last break. In each window it first looks forward for a period and space followed by a
 * transition or modal word from the language's cue set, then falls back to the last period and
 * space in the window. IsNextWordCue reads the word after a candidate break and tests it against
 * the cue set. All calls share one static StringBuilder, which each call clears before use.
 */
using System;
using System.Collections.Generic;
using System.Text;
using OpenAI.Extensions;
using UnityEngine;

namespace Echo
{
    public static class AlineaUtility
    {
        /// <summary>
        /// Reused by every call; its content is copied out by ToString, so the returned string does
        /// not depend on later calls.
        /// </summary>
        private static readonly StringBuilder Builder = new(1024);
        /// <summary>
        /// Words that mark a preferred paragraph break for Dutch text when they start the next
        /// sentence; matched ignoring case.
        /// </summary>
        private static readonly HashSet<string> NlCues = new(StringComparer.OrdinalIgnoreCase)
        {
            "Daarnaast", "Bovendien", "Echter", "Hoewel", "Ten slotte", "Kortom", "Daarom",
            "Wil", "Zal", "Kan", "Zou", "Mag", "Gaat", "Komt"
        };
        
        private static readonly HashSet<string> EnCues = new(StringComparer.OrdinalIgnoreCase)
        {
            "Furthermore", "Moreover", "However", "Although", "Finally", "In short", "Therefore",
            "Will", "Shall", "Can", "Would", "May", "Should", "Does"
        };
        
        public static string Alinealize(this string text, string language, int minThreshold = 150, int maxThreshold = 500)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            // Text at or under minThreshold is returned as is, without touching the builder.
            if (text.Length <= minThreshold) return text;
            
            Builder.Clear();
            // Any language code other than "nl" falls back to the English cues.
            var cues = language.Equals("nl", StringComparison.OrdinalIgnoreCase) ? NlCues : EnCues;
            
            var currentIndex = 0;
            var textLength = text.Length;
            
            while (currentIndex < textLength)
            {
                var remainingLength = textLength - currentIndex;
                
                if (remainingLength <= minThreshold)
                {
                    Builder.Append(text, currentIndex, remainingLength);
                    break;
                }
                
                var splitIndex = -1;
                
                var minScanIndex = currentIndex + minThreshold;
                // Window for a break: with defaults, currentIndex 0 and 1000 characters, the
                // forward scan tries positions 150 through 499. Capping at textLength - 1 keeps
                // text[i] in range.
                var maxScanIndex = Math.Min(currentIndex + maxThreshold, textLength - 1);
                
                for (var i = minScanIndex; i < maxScanIndex; i++)
                {
                    if (text[i] != '.' || i + 1 >= textLength || text[i + 1] != ' ')
                    {
                        continue;
                    }
                    if (!IsNextWordCue(text, i + 2, cues))
                    {
                        continue;
                    }
                    // The break goes after the period, so the period stays with the earlier
                    // paragraph.
                    splitIndex = i + 1;
                    break;
                }
                
                if (splitIndex == -1)
                {
                    for (var i = maxScanIndex; i >= minScanIndex; i--)
                    {
                        if (text[i] != '.' || i + 1 >= textLength || text[i + 1] != ' ') continue;
                        splitIndex = i + 1;
                        break;
                    }
                }

                if (splitIndex != -1)
                {
                    Builder.Append(text, currentIndex, splitIndex - currentIndex);
                    Builder.AppendLine();
                    Builder.AppendLine();
                    
                    currentIndex = splitIndex;
                    while (currentIndex < textLength && text[currentIndex] == ' ')
                    {
                        currentIndex++;
                    }
                }
                else
                {
                    Builder.Append(text, currentIndex, textLength - currentIndex);
                    break;
                }
            }

            return Builder.ToString();
        }

        private static bool IsNextWordCue(string text, int startIndex, HashSet<string> cues)
        {
            var wordEnd = startIndex;
            while (wordEnd < text.Length && char.IsLetter(text[wordEnd]))
            {
                wordEnd++;
            }

            if (wordEnd == startIndex) return false;

            ReadOnlySpan<char> span = text.AsSpan(startIndex, wordEnd - startIndex);
                
            foreach (var cue in cues)
            {
                if (span.Equals(cue.AsSpan(), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
