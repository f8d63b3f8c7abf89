/*
 * Writes an X509 public key to JSON through System.Text.Json as an object with the algorithm's
 * friendly name, the formatted parameter and key-value bytes, and the key object when the platform
 * can build one. Reading hands the whole value to the default deserializer.
 */
using Briraria.Carma.Cryptography.Client;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Briraria.Carma.Cryptography.Client.Converters
{
    public class PublicKeyConverter : JsonConverter<System.Security.Cryptography.X509Certificates.PublicKey>
    {
        public override System.Security.Cryptography.X509Certificates.PublicKey Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
        {
            // The options given to this converter are not passed on, so settings and converters
            // registered in them do not apply to the nested read.
            return JsonSerializer.Deserialize<System.Security.Cryptography.X509Certificates.PublicKey>(ref reader);
        }

        public override void Write(Utf8JsonWriter writer, System.Security.Cryptography.X509Certificates.PublicKey value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();

            writer.WritePropertyName("Oid");
            JsonSerializer.Serialize(writer, value.Oid?.FriendlyName, options);
            writer.WritePropertyName("EncodedParameters");
            JsonSerializer.Serialize(writer, value.EncodedParameters?.Format(false), options);
            writer.WritePropertyName("EncodedKeyValue");
            JsonSerializer.Serialize(writer, value.EncodedKeyValue?.Format(false), options);

            try
            {
                // Key is read before its property name is written. If the getter throws
                // NotSupportedException, nothing has been written yet and the Key property is
                // simply left out.
                var key = value.Key;
                writer.WritePropertyName("Key");
                JsonSerializer.Serialize(writer, key, options);
            }
            catch (System.NotSupportedException)
            {
            }

            writer.WriteEndObject();
        }
    }
}
