/*
 * Converts a loosely typed key/value map into a CertExtension, leaving fields empty when entries
 * are absent or of an unexpected type; malformed Base64 raw data is the one case that throws.
 */
using System;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Xml.Linq;
using Briraria.Carma.Cryptography.Client;

namespace Briraria.Carma.Cryptography.Std.Client.Extensions
{
	internal static class CertExtensionExtensions
	{
		public static CertExtension ToCertExtension(this Dictionary<string, Object> extension)
		{
			var ext = new CertExtension();
			if (extension == null)
			{
				return ext;
			}
			extension.TryGetValue("OidValue", out Object oidVal);
			// A null map, or a missing or non-string OidValue, yields a blank extension.
			if (!(oidVal is string oidValue))
			{
				return ext;
			}
			extension.TryGetValue("OidFriendlyName", out Object oidFriendly);
			// Value and friendly name are read back from the Oid object rather than copied
			// straight from the map.
			var oid = new Oid(oidValue, oidFriendly as string);
			ext.OidValue = oid.Value;
			ext.OidFriendlyName = oid.FriendlyName;
			if (extension.TryGetValue("RawData", out Object rawData))
			{
				switch (rawData)
				{
					case byte[] dataIsBytes:
					{
						ext.RawData = dataIsBytes;
						break;
					}
					case string dataIsString:
					{
						// String raw data is treated as Base64, and an invalid string makes
						// Convert.FromBase64String throw FormatException.
						ext.RawData = Convert.FromBase64String(dataIsString);
						break;
					}
					default:
					{
						ext.RawData = Array.Empty<byte>();
						break;
					}
				}
			}
			if (!(extension.TryGetValue("FormattedData", out Object formattedData) && formattedData is string formattedDataAsString && !String.IsNullOrEmpty(formattedDataAsString)))
			{
				formattedDataAsString = String.Empty;
			}
			ext.FormattedData = formattedDataAsString;
			return ext;
		}
	}
}
