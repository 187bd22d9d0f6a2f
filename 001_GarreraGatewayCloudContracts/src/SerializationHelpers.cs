/*
 * Extension and check helpers over a Newtonsoft JObject that holds named result sets. The
 * Deserialize methods turn the set stored under a property name into a list or its first item. The
 * Check methods compare the "__HEAD" names and "__TAIL" counts with expectations, returning a
 * message on mismatch and null when they agree.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Garrera.Gateway.CloudContracts
{
    public static class SerializationHelpers
    {
        public static T DeserializeSingle<T>(this JObject jObject, string name = null)
        {
            // Without a name, the property is the simple type name: T = AdminDescriptor reads
            // jObject["AdminDescriptor"].
            if (name == null)
            {
                name = typeof(T).Name;
            }
            var jToken = jObject[name];
            // HasValues is false for an empty array and for a JSON null, so both return default(T)
            // and First never sees an empty list.
            if (jToken != null && jToken.HasValues)
            {
                var jTokenList = jToken.ToObject<List<T>>();
                return jTokenList.First();
            }
            return default(T);
        }

        public static List<T> DeserializeList<T>(this JObject jObject, string name = null)
        {
            if (name == null)
            {
                name = typeof(T).Name;
            }
            // The ?. yields null, not an empty list, when the property is missing.
            return jObject[name]?.ToObject<List<T>>();
        }

        /// <summary>
        /// Checks whether resultset names are ok. If not, a string with a description of the problem is returned.
        /// If ok, then null is returned (jObject contains stored procedure result)
        /// </summary>
        /// <param name="expectednames">the expected set of names</param>
        /// <param name="jObject">the jObject</param>
        /// <returns>A string with a description of the problem or null</returns>
        public static string CheckResultNameSets(string[] expectednames, JObject jObject)
        {
            var names = jObject["__HEAD"]["types"].Select(c => (string)c).ToList();
            // A length mismatch fails up front. The loop still runs, and the index bound check
            // keeps it from reading past expectednames when more names were found.
            var failed = names.Count != expectednames.Length;
            var index = 0;
            foreach (var name in names)
            {
                // Names are compared position by position and case-sensitively, so expected [A,B]
                // and found [B,A] fail.
                if (index >= expectednames.Length || !name.Equals(expectednames[index], System.StringComparison.InvariantCulture))
                {
                    failed = true;
                }
                index++;
            }
            if (failed)
            {
                var expected = string.Join(",", expectednames);
                var found = string.Join(",", names);
                return "Resultset name set doesn't match. Expected [" + expected + "] Found [" + found + "]";
            }
            return null;
        }

        public static string CheckNumOfResultSets(JObject jObject)
        {
            var tail = jObject["__TAIL"];
            var numofsetnamesToken = tail["numofsetnames"];
            var numofsetsToken = tail["numofsets"];
            var numSetNames = numofsetnamesToken.ToObject<int>();
            var numOfSets = numofsetsToken.ToObject<int>();
            // For example, numofsetnames 3 and numofsets 2 give "expected 3, found 2".
            if (numOfSets != numSetNames)
            {
                return $"Unexpected number of resultsets, expected {numSetNames}, found {numOfSets}";
            }
            return null;
        }
    }
}
