/*
 * CarmaClient subclass whose constructors only forward the URL and init parameters; the
 * parameterless one targets the local pipe address.
 */
namespace Briraria.Carma.Cryptography.Client
{
	public class CarmaPipeClient : CarmaClient
	{
		public const string DefaultPipeAddress = "pipe://localhost/carma";

		public CarmaPipeClient(string url, string extInitParams) : base(url, extInitParams) { }

		public CarmaPipeClient(string url) : base(url) { }

		public CarmaPipeClient() : base(DefaultPipeAddress) { }
	}
}
