/*
 * Lookup helpers that search NameValue arrays by Name.
 */
using System.Linq;
using Common;

namespace ServiceUtilities
{
    public static class NameValueExtensions
    {
        public static bool ContainsKey(this NameValue[] collection, string key)
        {
            return !collection.IsNullOrEmpty() && collection.Select(c => c.Name).Contains(key);
        }

        public static string GetValue(this NameValue[] collection, string key)
        {
            // Returns null for a null or empty array; otherwise Single throws when no entry, or
            // more than one entry, has the key.
            return collection.IsNullOrEmpty() ? null : collection.Single(c => c.Name == key).Value;
        }
    }
}
