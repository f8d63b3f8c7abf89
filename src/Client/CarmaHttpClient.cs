/*
 * CarmaClient subclass whose constructors only forward the URL and init parameters; the
 * parameterless one uses DefaultUrl.
 */
namespace Briraria.Carma.Cryptography.Client
{
	public class CarmaHttpClient : CarmaClient
	{
		public CarmaHttpClient(string url, string extInitParams) : base(url, extInitParams) { }

		public CarmaHttpClient(string url) : base(url) { }

		public CarmaHttpClient() : base(DefaultUrl) { }
	}
}
