/*
 * Splits an address into protocol, host and local path parts, and rebuilds the host or local
 * portion from them.
 */
using System.Collections.Generic;
using System.Linq;

namespace Briraria.Carma.Cryptography.Client
{
	internal class AddressParser
	{
		public const string ProtocolSeparator = "://";

		public string Protocol { get; private set; }

		public string Host { get; private set; }

		public List<string> LocalAddressParts { get; private set; }

		public string Url { get; private set; }


		public static AddressParser Parse(string url)
		{
			var parser = new AddressParser
			{
				LocalAddressParts = new List<string>(),
				Url = url
			};

			// With no separator the whole string becomes Host, Protocol stays null and the local
			// parts list stays empty.
			if (url.IndexOf(ProtocolSeparator, System.StringComparison.Ordinal) == -1)
			{
				parser.Host = url;
			}
			else
			{
				parser.Protocol = url.Substring(0, url.IndexOf(ProtocolSeparator, System.StringComparison.Ordinal));
				var parts = url.Substring(url.IndexOf(ProtocolSeparator, System.StringComparison.Ordinal) + ProtocolSeparator.Length).Split('/');
				parser.Host = parts[0];
				if (parts.Length > 1)
				{
					parser.LocalAddressParts = parts.Skip(1).ToList();
				}
			}
			return parser;
		}

		public string GetLocalAddress()
		{
			return string.Join("/", LocalAddressParts);
		}

		public string GetHostAddress()
		{
			return Protocol + ProtocolSeparator + Host;
		}
	}
}
