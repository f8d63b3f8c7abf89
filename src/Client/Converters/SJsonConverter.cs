/*
 * Turns a Newtonsoft JSON tree into nested string-keyed dictionaries. Objects become dictionaries
 * through ToObject, and each nested object or array value is then converted in place. Arrays
 * become dictionaries keyed by element index, with scalar elements turned into strings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography.X509Certificates;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Briraria.Carma.Cryptography.Client.Converters
{
    public static class SJsonConverter
    {
        private static Dictionary<string, object> _ToDictionaryRecursive(dynamic jObj)
        {
            Dictionary<string, Object> result = new Dictionary<string, object>();
            if (jObj is JArray)
            {
                // Array keys are the element positions as text, e.g. ["a", {"b":1}] becomes {"0":
                // "a", "1": {"b": 1}}.
                int id = 0;
                foreach (JToken item in (JArray)jObj)
                {
                    if (item is JObject || item is JArray)
                    {
                        result.Add(Convert.ToString(id), _ToDictionaryRecursive(item));
                    }
                    else
                    {
                        result.Add(Convert.ToString(id), item.ToObject<string>());
                    }
                    id++;
                }

            }
            else if (jObj is JObject || jObj is JToken)
            {
                // Nested objects and arrays come back still as JObject and JArray values, which
                // the loop below replaces.
                result = jObj.ToObject<Dictionary<string, object>>();
            }
            // Walks a ToList snapshot so that replacing values in result does not touch the
            // collection being enumerated.
            foreach (var keyValue in result.ToList())
            {
                if (keyValue.Value is JObject || keyValue.Value is JArray)
                {
                    result[keyValue.Key] = _ToDictionaryRecursive(keyValue.Value);
                }
            }

            return result;
        }
        public static Dictionary<string, object> ToDictionaryRecursive(this JObject jObj)
        {
            return _ToDictionaryRecursive(jObj);
        }
    }
}
