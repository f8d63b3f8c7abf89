/*
 * Builds typed objects from string-keyed dictionaries by reflection. ParseDictionary matches each
 * key to a writable property, first through an AltName attribute and then by exact property name,
 * and converts the value according to the property's declared type. Properties of entity types are
 * built by calling that type's own public static ParseDictionary, so nested dictionaries recurse
 * down the object graph. Unmatched keys and properties of unlisted types stay at their defaults,
 * and the input is kept in a writable SourceDictionary property when the type has one.
 */
using Briraria.Carma.Cryptography.Client.Converters;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Briraria.Carma.Cryptography.Client.Helpers
{
    public static class SerializableHelper 
    {
        /// <summary>
        /// Scans every public property on each call and returns the first whose attribute passes
        /// the predicate, or null. ParseDictionary runs it once per key.
        /// </summary>
        public static PropertyInfo FindPropertyWithAttribute<TAttribute>(Type type, Func<TAttribute, bool> predicate)
           where TAttribute : Attribute
        {
            return type.GetProperties()
                      .FirstOrDefault(p =>
                      {
                          var attr = p.GetCustomAttribute<TAttribute>();
                          return attr != null && predicate(attr);
                      });
        }
        public static T ParseDictionary<T>(Dictionary<string, object> dictionary) where T : class, new()
        {
            // A null or empty dictionary yields null rather than an empty object.
            if (dictionary == null || dictionary.Count() == 0)
                return default;

            T obj = new T();
            foreach (var kvp in dictionary)
            {
                string propertyName = kvp.Key;
                object value = kvp.Value;
                // An AltName match wins over a property whose own name equals the key, e.g. key
                // "UtcTime" fills TstInfo.TimeUtc.
                var property = FindPropertyWithAttribute<AltNameAttribute>(typeof(T), attr => attr.Name == propertyName);

                //Выбираем свойство
                if (property == null)
                    property = typeof(T).GetProperty(propertyName);

                // Unmatched keys and read-only properties are skipped without error.
                if (property != null && property.CanWrite)
                {
                    try //Заполняем свойства в зависимости от типа
                    {
                        if (property.PropertyType == typeof(string))
                        {
                            property.SetValue(obj, value?.ToString());
                        }
                        else if (property.PropertyType == typeof(bool))
                        {
                            property.SetValue(obj, ParseToBool(value));

                        }
                        else if (property.PropertyType == typeof(int))
                        {
                            property.SetValue(obj, ParseToInt(value));
                        }
                        else if (property.PropertyType == typeof(DateTime?))
                        {
                            // The time style comes from the property name: a name containing "UTC"
                            // in any case parses as universal time, any other as local time.
                            if (property.Name.ToUpperInvariant().Contains("UTC"))
                                property.SetValue(obj, ParseToDateNullableTime(value, DateTimeStyles.AssumeUniversal));
                            else
                                property.SetValue(obj, ParseToDateNullableTime(value, DateTimeStyles.AssumeLocal));
                        }
                        else if (property.PropertyType == typeof(DateTime)) 
                        {
                            if (property.Name.ToUpperInvariant().Contains("UTC"))
                                property.SetValue(obj, ParseToDateTime(value, DateTimeStyles.AssumeUniversal));
                            else
                                property.SetValue(obj, ParseToDateTime(value, DateTimeStyles.AssumeLocal));
                        }
                        else if (property.PropertyType == typeof(byte[]))
                        {
                            // A string here is taken as Base64.
                            property.SetValue(obj, ParseToByteArray(value));
                        }
                        else if (property.PropertyType == typeof(AttributeInfo[]))
                        {
                            // Arrays of entity types expect a list of dictionaries, or a
                            // dictionary of them keyed by index as produced from JSON arrays.
                            SetArrayProperty<AttributeInfo>(obj, property, value);
                        }
                        else if (property.PropertyType == typeof(CarmaCMSSignatureExtension[]))
                        {
                            SetArrayProperty<CarmaCMSSignatureExtension>(obj, property, value);
                        }
                        else if (property.PropertyType == typeof(SignInfo[]))
                        {
                            SetArrayProperty<SignInfo>(obj, property, value);
                        }
                        else if (property.PropertyType == typeof(CertInfo[]))
                        {
                            SetArrayProperty<CertInfo>(obj, property, value);
                        }
                        else if (property.PropertyType == typeof(CertInfo))
                        {
                            // A single nested entity expects one dictionary; any other value
                            // leaves the property unset.
                            SetProperty<CertInfo>(obj, property, value);
                        }
                        else if (property.PropertyType == typeof(AttrCertInfo))
                        {
                            SetProperty<AttrCertInfo>(obj, property, value);
                        }
                        else if (property.PropertyType == typeof(VerifyResult))
                        {
                            SetProperty<VerifyResult>(obj, property, value);
                        }
                        else if (property.PropertyType == typeof(Dictionary<string, string>))
                        {
                            property.SetValue(obj, ParseStrToDictionary(value));
                        }
                        else if (property.PropertyType == typeof(System.Security.Cryptography.Oid))
                        {
                            property.SetValue(obj, ParseToOid(value));
                        }
                        else if (property.PropertyType == typeof(System.Security.Cryptography.X509Certificates.X509ChainStatusFlags))
                        {
                            property.SetValue(obj, ParseX509Flags(value));
                        }
                        else if (property.PropertyType == typeof(long))
                        {
                            property.SetValue(obj, ParseToLong(value));
                        }

                    }
                    catch (Exception ex)
                    {
                        // Any conversion failure is rethrown with the key name, keeping the
                        // original exception as the inner one.
                        throw new InvalidOperationException($"Ошибка при обработке свойства '{propertyName}': {ex.Message}", ex);
                    }
                }
            }

            // The raw input is attached last, after every property has been set.
            var sourceProperty = typeof(T).GetProperty("SourceDictionary");
            if (sourceProperty != null && sourceProperty.CanWrite)
            {
                sourceProperty.SetValue(obj, dictionary);
            }

            return obj;
        }
        /// <summary>
        /// A string is split into CRLF lines, each cut at its first '=' only, e.g. "CN=X\r\nO=A=B"
        /// gives CN as X and O as A=B. A line without '=' or a repeated key throws. A dictionary of
        /// objects needs string values, and any other input gives an empty dictionary.
        /// </summary>
        private static Dictionary<string, string> ParseStrToDictionary(object value)
        {
            Dictionary<string, string> res = new Dictionary<string, string>();
            if (value is string str)
                res = str.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries)
                .ToDictionary(k => k.Split(new char[] { '=' }, 2)[0], k => k.Split(new char[] { '=' }, 2)[1]);
            else if (value is Dictionary<string, string> dict)
                res = dict;
            else if (value is Dictionary<string, object> dictObj)
                res = dictObj.ToDictionary(k => k.Key, k => (string)k.Value);
            return res;
        }
        /// <summary>
        /// Strings go through bool.Parse, which accepts "true" or "false" in any case. Any other
        /// value must already be a bool or the cast throws.
        /// </summary>
        private static bool ParseToBool(object value)
        {
            if (value is bool boolean)
                return boolean;
            if (value is string str)
                return bool.Parse(str);
            return ((bool)value);
        }
        /// <summary>
        /// The culture is picked by the separator in the text: '-' uses the invariant culture, '.'
        /// Russian day-first order, '/' US month-first order, and anything else invariant. Values
        /// that are neither DateTime nor parseable text give null.
        /// </summary>
        private static DateTime? ParseToDateNullableTime(object value, DateTimeStyles style)
        {
            if (value is DateTime date)
                return date;

            if (value is string str)
            {
                CultureInfo culture;
                if (str.Contains('-'))
                    culture = CultureInfo.InvariantCulture;
                else if (str.Contains('.'))
                    culture = new CultureInfo("ru-RU");
                else if (str.Contains('/'))
                    culture = new CultureInfo("en-US");
                else
                    culture = CultureInfo.InvariantCulture;

                if (DateTime.TryParse(str, culture, style, out var result))
                    return result;
            }
            return null;
        }
        private static DateTime ParseToDateTime(object value, DateTimeStyles style)
        {
            var res = ParseToDateNullableTime(value, style);
            // Unparseable input becomes DateTime.MinValue instead of an exception.
            return res == null ? DateTime.MinValue : res.Value;
        }

        private static int ParseToInt(object value)
        {
            if (value == null)
                return 0;
            if (value is int number)
                return number;
            if (value is string str)
            {
                // Every non-digit is stripped before parsing, so "1 024" gives 1024 and "-5" gives
                // 5. Text with no digits or too large for int gives 0. Non-string values are
                // parsed from their ToString text, with the same 0 fallback.
                if (int.TryParse(Regex.Replace(str, @"\D", ""), out var result))
                    return result;
            }
            else if (int.TryParse(value.ToString(), out var result))
                return result;
            return 0;
        }
        private static long ParseToLong(object value)
        {
            if (value is long number)
                return number;

            // Strings are stripped of non-digits as in ParseToInt. If that still fails,
            // Convert.ToInt64 gets the original value, which turns null into 0 and throws on
            // non-numeric text.
            if (value is string str && long.TryParse(Regex.Replace(str, @"\D", ""), out var result))
            {
                return result;
            }
            return Convert.ToInt64(value);
        }
        /// <summary>
        /// Base64 text is decoded, and a byte array is returned as the same instance; null reaches
        /// FromBase64String and throws.
        /// </summary>
        private static byte[] ParseToByteArray(object value)
        {
            if (value is string str)
                return Convert.FromBase64String(str);
            if (value is byte[] bytes)
                return (bytes);
            return Convert.FromBase64String((string)value);
        }
        /// <summary>
        /// The Oid constructor accepts either a dotted value or a friendly name.
        /// </summary>
        private static Oid ParseToOid(object value) => value is string str ? new Oid(str) : new Oid((string)value);

        /// <summary>
        /// Null, other types and text matching no flag name or number give NoError. The service's
        /// not-verified code, as digits or as an int, long or ulong, also maps to NoError. Any
        /// other number is cast straight to flag bits, and a negative int or long throws on
        /// conversion.
        /// </summary>
        private static X509ChainStatusFlags ParseX509Flags(object value)
        {
            X509ChainStatusFlags result = X509ChainStatusFlags.NoError;
            if (value == null)
                return result;

            if (value is string s)
            {
                if (ulong.TryParse(s, out var parsed) && parsed == CarmaServiceException.CARMA_E_NOVERIFY)
                    return result;
                if (Enum.TryParse<X509ChainStatusFlags>(s, out var enumFlag))
                    return enumFlag;
            }
            else if (value is int || value is long || value is ulong)
            {
                ulong flags = Convert.ToUInt64(value);
                if (flags == CarmaServiceException.CARMA_E_NOVERIFY)
                    return result;

                return (X509ChainStatusFlags)Enum.ToObject(typeof(X509ChainStatusFlags), flags);
            }

            return result;
        }

        /// <summary>
        /// A dictionary keyed by index is reduced to its values in enumeration order. Elements that
        /// are not dictionaries are dropped, and elements whose conversion fails become null. Any
        /// other value leaves the property unset.
        /// </summary>
        private static void SetArrayProperty<T>(object target, PropertyInfo property, object value)
           where T : class, new()
        {
            if (value is Dictionary<string, object> dict)
            {
                value = dict.Values.ToArray();
            }
            if (value is IEnumerable<object> values)
            {
                var array = values
                    .OfType<Dictionary<string, object>>()
                    .Select(item => ConvertDictionaryToObject<T>(item))
                    .ToArray();
                property.SetValue(target, array);
            }
        }
        private static void SetProperty<T>(object target, PropertyInfo property, object value)
            where T : class, new()
        {
            if (value is Dictionary<string, object> dict)
            {
                var item = ConvertDictionaryToObject<T>(dict);
                property.SetValue(target, item);
            }
        }

        /// <summary>
        /// T must expose a public static method named ParseDictionary taking the dictionary. A
        /// missing method, an overload clash or an exception inside it all give null instead of
        /// throwing.
        /// </summary>
        private static T ConvertDictionaryToObject<T>(Dictionary<string, object> dictionary)
            where T : class, new()
        {
            try
            {
                var method = typeof(T).GetMethod(nameof(ParseDictionary), BindingFlags.Public | BindingFlags.Static);
                return method == null ? default : (T)method.Invoke(null, new object[] { dictionary });
            }
            catch (Exception)
            {
                return default;
            }
        }
    }

    //Атрибут позволяющий на прямую брать значения из Dictionary
    [AttributeUsage(AttributeTargets.Property)]
    public class AltNameAttribute : Attribute
    {
        /// <summary>
        /// Compared with == against dictionary keys, so the match is exact and case-sensitive.
        /// </summary>
        public string Name { get; }

        public AltNameAttribute(string name)
        {
            Name = name;
        }
    }
}
