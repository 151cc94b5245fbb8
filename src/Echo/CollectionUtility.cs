using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Echo
{
    public static class CollectionUtility
    {
        public static bool IsNullOrEmpty<T>(this ICollection<T> collection)
        {
            return collection == null || collection.Count == 0;
        }

        /// <summary>
        /// Returns a copy of the list to edit, or a new empty list when there is none.
        /// </summary>
        public static List<T> GetEmptyOrDuplicateList<T>(this IEnumerable<T> items)
        {
            return items == null ? new List<T>() : new List<T>(items);
        }

        public static string[] ToStringArray(this JArray array)
        {
            return array.Select(token => token.ToString()).ToArray();
        }
    }
}
