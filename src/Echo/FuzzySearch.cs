using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Echo
{
    /// <summary>
    /// Finds the objects whose names match a search query best, allowing for typing errors.
    /// </summary>
    public static class FuzzySearch
    {
        private static readonly char[] WordSeparators = { ' ', '_', '-', '.', '(', ')' };

        /// <summary>
        /// Returns the objects whose names match the query, best match first: names that contain the query
        /// (earliest occurrence first), then names whose whole or one of whose words is within <paramref name="maxDistance"/> edits of it.
        /// </summary>
        /// <param name="objects">The objects to search by name.</param>
        /// <param name="query">The search text; case is ignored.</param>
        /// <param name="maxResults">The most objects to return.</param>
        /// <param name="maxDistance">The most edits (typing errors) a matching word may be from the query.</param>
        /// <param name="searchType">Whether the query is compared with whole words or with their beginnings.</param>
        public static GameObject[] Search(this List<GameObject> objects, string query, int maxResults, int maxDistance = 2, SearchType searchType = SearchType.Full)
        {
            string normalizedQuery = (query ?? string.Empty).Trim().ToLowerInvariant();
            if (normalizedQuery.Length == 0 || maxResults <= 0)
            {
                return Array.Empty<GameObject>();
            }

            var matches = new List<(GameObject gameObject, int distance, int position, string name)>();
            foreach (GameObject gameObject in objects)
            {
                string name = gameObject.name.ToLowerInvariant();
                int position = name.IndexOf(normalizedQuery, StringComparison.Ordinal);
                if (position >= 0)
                {
                    matches.Add((gameObject, 0, position, name));
                    continue;
                }

                int distance = GetWordDistance(name, normalizedQuery, searchType);
                if (distance <= maxDistance && distance < normalizedQuery.Length)
                {
                    matches.Add((gameObject, distance, name.Length, name));
                }
            }

            return matches
                .OrderBy(match => match.distance)
                .ThenBy(match => match.position)
                .ThenBy(match => match.name, StringComparer.Ordinal)
                .Take(maxResults)
                .Select(match => match.gameObject)
                .ToArray();
        }

        /// <summary>
        /// Returns the components whose GameObjects' names match the query, best match first, as the GameObject overload does.
        /// </summary>
        public static T[] Search<T>(this List<T> components, string query, int maxResults, int maxDistance = 2, SearchType searchType = SearchType.Full) where T : Component
        {
            GameObject[] found = components.Select(component => component.gameObject).ToList().Search(query, maxResults, maxDistance, searchType);
            return found.Select(gameObject => components.First(component => component.gameObject == gameObject)).ToArray();
        }

        /// <summary>The fewest edits between the query and the whole name or one of its words.</summary>
        private static int GetWordDistance(string name, string query, SearchType searchType)
        {
            int best = int.MaxValue;
            foreach (string word in name.Split(WordSeparators, StringSplitOptions.RemoveEmptyEntries).Append(name))
            {
                string compared = searchType == SearchType.AutoComplete && word.Length > query.Length
                    ? word.Substring(0, query.Length)
                    : word;
                best = Math.Min(best, GetEditDistance(query, compared));
            }

            return best;
        }

        /// <summary>The Levenshtein distance: the fewest insertions, deletions and substitutions that turn a into b.</summary>
        private static int GetEditDistance(string a, string b)
        {
            var previous = new int[b.Length + 1];
            var current = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++)
            {
                previous[j] = j;
            }

            for (int i = 1; i <= a.Length; i++)
            {
                current[0] = i;
                for (int j = 1; j <= b.Length; j++)
                {
                    int substitution = previous[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1);
                    current[j] = Math.Min(substitution, Math.Min(previous[j] + 1, current[j - 1] + 1));
                }

                (previous, current) = (current, previous);
            }

            return previous[b.Length];
        }
    }
}
