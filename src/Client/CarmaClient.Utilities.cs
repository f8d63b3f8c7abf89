/*
 * Wraps calls to a signing service for listing stores, listing certificates in a store, reporting
 * certificate chain status and signing byte data. Each method builds a request with GetRequestObj
 * for one mode and fills in its fields. It sends the request through RequestJson or
 * RequestJsonAsync and converts one named field of the reply. Synchronous methods index the reply
 * directly, while asynchronous ones read the same fields through its Res property. Sign2 over a
 * byte array wraps the data in a stream and hands off to the stream overload.
 */
using Briraria.Carma.Cryptography.Client.Converters;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Briraria.Carma.Cryptography.Client
{
	public partial class CarmaClient : CarmaClientBase
	{
		/// <summary>
		/// Перечисляет доступные провайдеру хранилища
		/// </summary>
		public string[] EnumStores(
			string location,
			string address)
		{
			var req = GetRequestObj(caMode.mode_enumstore, streamed: false);
			// The store address is sent as an anonymous object whose location and name come from
			// the arguments, with port always an empty string.
			req.storeAddress = new
			{
				location = location,
				name = address,
				port = ""
			};
			var result = RequestJson(req);
			// The reply's "stores" array becomes the returned string array.
			string[] storesAddress = ResultArrayToStringArray(result["stores"]);
			return storesAddress;
		}

		/// <summary>
		/// Перечисляет доступные провайдеру хранилища
		/// </summary>
		public async Task<string[]> EnumStoresAsync(
			string location,
			string address,
			CancellationToken token = default)
		{
			var req = GetRequestObj(caMode.mode_enumstore, streamed: false);
			req.storeAddress = new
			{
				location = location,
				name = address,
				port = ""
			};
			var result = await RequestJsonAsync(req, token);
			string[] storesAddress = ResultArrayToStringArray(result.Res["stores"]);
			return storesAddress;
		}



		/// <summary>
		/// Перечисляет имена доступных строк в запрашиваемом хранилище сертификатов
		/// </summary>
		public string[] EnumCertificates(CarmaStoreNameAddress storeAddress)
		{
			var req = GetRequestObj(caMode.mode_enumcert, streamed: false);
			// The caller's address object is passed as is, unlike EnumStores, which builds one
			// from separate strings.
			req.storeAddress = storeAddress;
			var result = RequestJson(req);
			string[] certsName = ResultArrayToStringArray(result["certificates"]);
			return certsName;
		}

		/// <summary>
		/// Перечисляет имена доступных строк в запрашиваемом хранилище сертификатов
		/// </summary>
		public async Task<string[]> EnumCertificatesAsync(
			CarmaStoreNameAddress storeAddress,
			CancellationToken token = default)
		{
			var req = GetRequestObj(caMode.mode_enumcert, streamed: false);
			req.storeAddress = storeAddress;
			var result = await RequestJsonAsync(req, token);
			string[] certsName = ResultArrayToStringArray(result.Res["certificates"]);
			return certsName;
		}

		/// <summary>
		/// Получить подробную информацию о наличии и состоянии цепочки доверия для указанного сертификата.
		/// </summary>
		public CertInfo GetCertInfo(string certId, bool checkValidity = true)
		{
			var req = GetRequestObj(caMode.mode_getcertinfo2, streamed: false);
			req.senderCertId = certId;
			// checkValidity is sent as the needExtraction flag.
			req.needExtraction = checkValidity;

			var result = RequestJson(req);
			// The cast throws InvalidCastException if "certInfo" is not a JSON object;
			// ToDictionaryRecursive turns nested JSON into the dictionaries ParseDictionary reads.
			Newtonsoft.Json.Linq.JObject json = (Newtonsoft.Json.Linq.JObject)result["certInfo"];
			return CertInfo.ParseDictionary(json.ToDictionaryRecursive());
		}

		/// <summary>
		/// Получить подробную информацию о наличии и состоянии цепочки доверия для указанных сертификатов.
		/// </summary>
		public CertInfo[] GetCertInfoMulty(
			string[] certIds,
			bool checkValidity = true)
		{
			var req = GetRequestObj(caMode.mode_getcertinfo2multy, streamed: false);
			// Ids are joined into one string, so ["a","b"] is sent as "a;b"; a null array makes
			// string.Join throw ArgumentNullException, since this overload has no null check.
			req.senderCertId = string.Join(";", certIds);
			req.needExtraction = checkValidity;
			var resultsJson = RequestJson(req);

			object[] resultArray = ResultArrayToObjectArray(resultsJson["certInfos"]);
			var certInfoJsonList = new List<CertInfo>();
			try
			{
				// An element that is not a JSON object throws InvalidCastException, which the
				// catch below does not handle.
				foreach (Newtonsoft.Json.Linq.JObject item in resultArray)
				{
					CertInfo certInfo = CertInfo.ParseDictionary(item.ToDictionaryRecursive());
					certInfoJsonList.Add(certInfo);
				}
			}
			catch (System.InvalidOperationException) { }

			return certInfoJsonList.ToArray();
		}

		/// <summary>
		/// Получить подробную информацию о наличии и состоянии цепочки доверия для указанных сертификатов.
		/// </summary>
		public async Task<CertInfo[]> GetCertInfoMultyAsync(
			string[] certIds,
			bool checkValidity = true,
			CancellationToken token = default)
		{
			// A null or empty id list returns an empty array without sending any request.
			if (certIds==null || certIds.Length==0)
				return new CertInfo[0];

			var req = GetRequestObj(caMode.mode_getcertinfo2multy, streamed: false);
			req.senderCertId = string.Join(";", certIds);
			req.needExtraction = checkValidity;
			var resultsJson = await RequestJsonAsync(req, token);

			object[] resultArray = ResultArrayToObjectArray(resultsJson.Res["certInfos"]);
			var certInfoJsonList = new List<CertInfo>();
			try
			{
				foreach (Newtonsoft.Json.Linq.JObject item in resultArray)
				{
					CertInfo certInfo = CertInfo.ParseDictionary(item.ToDictionaryRecursive());
					certInfoJsonList.Add(certInfo);
				}
			}
			catch (System.InvalidOperationException) { }

			return certInfoJsonList.ToArray();
		}

		/// <summary>
		/// Вычисляет отделенную циифровую подпись для данных
		/// </summary>
		public byte[] Sign2(
			byte[] data,
			byte[] signature,
			string cert,
			CertInclude certInclude,
			bool isAttached,
			bool addSigner = false,
			string comment = null,
			string uri = null)
		{
			// The stream is disposed when the call returns, so the stream overload must finish
			// reading the data before then.
			using (var stream = new MemoryStream(data))
			{
				return Sign2(
					stream,
					signature,
					cert,
					certInclude,
					isAttached,
					addSigner,
					comment,
					uri);
			}
		}


	} // CarmaClient class
} // namespace Briraria.Carma.Cryptography.Client
