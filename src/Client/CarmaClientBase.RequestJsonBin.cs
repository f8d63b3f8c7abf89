/*
 * Synchronous binary call: the request body is the UTF-8 JSON descriptor, one zero byte, then the
 * raw input bytes, and the JSON reply is returned as a dynamic object after the usual errorCode
 * checks.
 */
using System.IO;
using System.Text;
using System.Dynamic;
using Newtonsoft.Json;

namespace Briraria.Carma.Cryptography.Client
{
	public abstract partial class CarmaClientBase
	{
		protected dynamic RequestJsonBin(dynamic obj, byte[] inFileData)
		{
			using (var req = CarmaRequest.CarmaRequest.Create(_url, _accessToken))
			{
				// fileDataSize is set on the caller's obj only for non-empty input, so the
				// descriptor keeps it afterwards.
				if (inFileData != null && inFileData.Length > 0)
				{
					obj.fileDataSize = inFileData.Length;
				}
				
				string respBody;
				using (var reqStream = req.GetRequestStream())
				using (var binWriter = new BinaryWriter(reqStream))
				{
					var jsonSt = JsonConvert.SerializeObject(obj, _settings);
					binWriter.Write(Encoding.UTF8.GetBytes(jsonSt));
					// BinaryWriter's default UTF-8 encoding writes char 0 as a single zero byte,
					// marking the end of the JSON; it is sent even when no data follows.
					binWriter.Write((char)0);
					if (inFileData != null)
					{
						binWriter.Write(inFileData);
					}
					using (var respStream = req.GetResponseStream())
					using (var reader = new StreamReader(respStream))
					{
						respBody = reader.ReadToEnd();
					}
				}

				dynamic respObj = JsonConvert.DeserializeObject<dynamic>(respBody);
				if (respObj["errorCode"] != 0)
				{
					if (respObj["errorCode"] == CarmaServiceException.CARMA_E_FINDCERT)
					{
						throw new NeedCertException(respObj["needCertId"].ToString());
					}
					else
					{
						throw new CarmaServiceException(respObj["errorMessage"].ToString());
					}
				}
				else
				{
					return respObj;
				}
			}
		}
	}
}
