/*
 * Reads and writes one property by reflection for Newtonsoft.Json, turning a null string value
 * into an empty string on read.
 */
using Newtonsoft.Json.Serialization;
using System.Reflection;

namespace Briraria.Carma.Cryptography.Client
{
    public class NullToEmptyStringValueProvider : IValueProvider
    {
        private PropertyInfo _MemberInfo;
        public NullToEmptyStringValueProvider(PropertyInfo memberInfo)
        {
            _MemberInfo = memberInfo;
        }

        public object GetValue(object target)
        {
            var result = _MemberInfo.GetValue(target);
            // Only string-typed properties change; null values of other types stay null.
            if (_MemberInfo.PropertyType == typeof(string) && result == null) result = "";
            return result;
        }

        public void SetValue(object target, object value)
        {
            // Writes pass through unchanged, so a null from JSON stays null.
            _MemberInfo.SetValue(target, value);
        }
    }
}
