/*
 * Builds Newtonsoft.Json contracts in which every property gets a NullToEmptyStringValueProvider,
 * so null string properties serialize as empty strings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Briraria.Carma.Cryptography.Client
{
    public class NullToEmptyStringResolver : DefaultContractResolver
    {
        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            // The list comes only from type.GetProperties(), so public properties are included and
            // fields are not.
            return type.GetProperties().Select(p =>
            {
                var jp = base.CreateProperty(p, memberSerialization);

                jp.ValueProvider = new NullToEmptyStringValueProvider(p);

                return jp;
            }).ToList();
        }
    }
}
