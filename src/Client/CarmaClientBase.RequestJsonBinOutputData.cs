/*
 * Synchronous call whose reply carries JSON and binary output: the reply is buffered whole, split
 * at its first zero byte into a JSON header and a payload, and the payload is handed back through
 * outFileData. Unlike RequestJsonBin, the zero separator is sent only when there are input bytes,
 * so an empty call sends bare JSON.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Briraria.Carma.Cryptography.Client.CarmaRequest;
using Newtonsoft.Json;


namespace Briraria.Carma.Cryptography.Client
{
	public abstract partial class CarmaClientBase
	{
		internal dynamic RequestJsonBinOutputData(
			dynamic obj, 
			byte[] inFileData,
			out byte[] outFileData)
		{
			using (var request = CarmaRequest.CarmaRequest.Create(_url, _accessToken))
			{
				if (inFileData != null && inFileData.Length > 0)
					obj.fileDataSize = inFileData.Length;

				byte[] respBytes;
				using (var reqStr = request.GetRequestStream())
				{
					using (var writer = new BinaryWriter(reqStr))
					{
						var strData = JsonConvert.SerializeObject(obj, this._settings);

						writer.Write(Encoding.UTF8.GetBytes(strData));

						if (inFileData != null && inFileData.Length > 0)
						{
							writer.Write((Char)0);
							writer.Write(inFileData);
						}

						using (var respStr = request.GetResponseStream())
						using (var ms = new MemoryStream())
						{
							respStr.CopyTo(ms);
							respBytes = ms.ToArray();
						}
					}
				}

				// Bytes before the first zero are the JSON header; without a zero the whole reply
				// is JSON and the payload is empty. A 10-byte header, a zero and 5 bytes give
				// index 10 and a 5-byte outFileData.
				var index = Array.IndexOf(respBytes, (byte)0);

				if (index == -1)
					index = respBytes.Length;

				dynamic result = JsonConvert.DeserializeObject<dynamic>(
					Encoding.UTF8.GetString(
						respBytes
						.Take(index)
						.ToArray()));

				if (result["errorCode"] != 0)
				{
					if(result["errorCode"] == CarmaServiceException.CARMA_E_FINDCERT)
						throw new NeedCertException(result["needCertId"].ToString());

					throw new CarmaServiceException(result["errorMessage"].ToString());
				}
				var fileDataSize = (int)result["fileDataSize"];
				outFileData = respBytes
					.Skip(index + 1)
					.ToArray();

				// The payload is every byte after the separator, not trimmed to fileDataSize; it
				// is rejected only when shorter than the declared size.
				if (fileDataSize > outFileData.Length)
					throw new CarmaServiceException("Отсутствуют данные для обработки");

				return result;
			}
		}
    }
}
