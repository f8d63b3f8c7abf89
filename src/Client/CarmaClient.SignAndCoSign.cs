using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Briraria.Carma.Cryptography.Client.Helpers;

namespace Briraria.Carma.Cryptography.Client
{
	/// <summary>
	/// Реализует методы клиентского интерфейса для работы с сервером шифрования "Сармат"
	/// </summary>
	public partial class CarmaClient : CarmaClientBase
	{
		/// <summary>
		/// Создает подпись в формате CMS (PKCS#7) для указанного хеша данных.
		/// </summary>
		/// <param name="hash">Хеш данных для подписания.</param>
		/// <param name="cert">
		/// ID сертификата, извлеченный функцией GetCertInfo() или имя сертификата в хранилище на сервере для ключей, хранимых на сервере.
		/// </param>
		/// <param name="certInclude">
		/// Указывает возможные варианты помещения сертификата подписывающего лица в конверт, которые доступны в Briraria.Carma.Cryptography.Client.Cryptography.CertInclude
		/// </param>
		/// <param name="isAttached">
		/// True, если создается присоединенная подпись, иначе false, если создается
		/// отдельная подпись. Формат отдельной подписи DER-дерева.
		/// </param>
		/// <param name="comment">Заголовок создаваемой подписи, используется Microsoft CAPICOM.</param>
		/// <param name="uri">Ссылка на документ.</param>
		/// <returns>Созданная подпись в бинарном формате</returns>
		public byte[] SignHash(
			byte[] hash,
			string cert,
			CertInclude certInclude,
			bool isAttached,
			string comment = null,
			string uri = null)
		{
			// здесь у нас возвращается бинарный результат
			byte[] result = null;
			dynamic o = GetRequestObj(caMode.mode_signhash, false);
			o.certInclude = certInclude;
			o.isAttached = isAttached;
			o.senderCertId = cert;

			if (!string.IsNullOrEmpty(comment))
				o.comment = comment;

			if (!string.IsNullOrEmpty(uri))
				o.uri = uri;

			// здесь получаем явно бинарный поток результата
			RequestJsonBinOutputData(o, hash, out result);

			return result;
		}

		/// <summary>
		/// Подписывает данные в формате CMS (PKCS#7).
		/// </summary>
		/// <param name="data">Входной поток.</param>
		/// <param name="signature">Существующая подпись, к которой добавляется подписант.</param>
		/// <param name="cert">
		/// ID сертификата, извлеченный функцией GetCertInfo() или имя сертификата в хранилище на сервере для ключей, хранимых на сервере.
		/// </param>
		/// <param name="certInclude">
		/// Указывает возможные варианты помещения сертификата подписывающего лица в конверт, которые доступны в Sarmat.Core.Cryptography.CertInclude
		/// </param>
		/// <param name="isAttached">True, если создается присоединенная подпись, иначе false, если создается отдельная подпись.</param>
		/// <param name="addSigner">Добавить SIGNER ко входящей подписи</param>
		/// <param name="comment">Заголовок создаваемой подписи, используется Microsoft CAPICOM.</param>
		/// <param name="uri">Ссылка на документ.</param>
		/// <returns>Созданная подпись в бинарном формате</returns>
		public byte[] Sign2(
			Stream data,
			byte[] signature,
			string cert,
			CertInclude certInclude,
			bool isAttached,
			bool addSigner = false,
			string comment = null,
			string uri = null)
		{
			return DataStreamHelper.ReadAllBytes(
				Sign2Stream(data, signature, cert, certInclude, isAttached, addSigner, comment, uri));
		}

		/// <summary>
		/// Подписывает данные в формате CMS (PKCS#7).
		/// </summary>
		/// <param name="dataFilename">Имя файла входного потока.</param>
		/// <param name="signatureFilename">Имя файла существующей подписи, к которой добавляется подписант.</param>
		/// <param name="cert">
		/// ID сертификата, извлеченный функцией GetCertInfo() или имя сертификата в хранилище на сервере для ключей, хранимых на сервере.
		/// </param>
		/// <param name="certInclude">
		/// Указывает возможные варианты помещения сертификата подписывающего лица в конверт, которые доступны в Briraria.Carma.Cryptography.Client.Cryptography.CertInclude
		/// </param>
		/// <param name="isAttached">True, если создается присоединенная подпись, иначе false, если создается отдельная подпись.</param>
		/// <param name="addSigner">Добавить SIGNER ко входящей подписи</param>
		/// <param name="comment">Заголовок создаваемой подписи, используется Microsoft CAPICOM.</param>
		/// <param name="uri">Ссылка на документ.</param>
		/// <returns>Созданная подпись в бинарном формате</returns>
		public byte[] Sign2(
			string dataFilename,
			string signatureFilename,
			string cert,
			CertInclude certInclude,
			bool isAttached,
			bool addSigner = false,
			string comment = null,
			string uri = null)
		{
			if (!File.Exists(dataFilename))
				throw new FileNotFoundException("Файл данных не найден.", dataFilename);

			if (!string.IsNullOrEmpty(signatureFilename) &&
				!File.Exists(signatureFilename))
				throw new FileNotFoundException("Файл подписи не найден.", signatureFilename);

			using (Stream data = new FileStream(dataFilename, FileMode.Open, FileAccess.Read))
			{
				return DataStreamHelper.ReadAllBytes(
					Sign2Stream(
						data,
						!string.IsNullOrEmpty(signatureFilename) ? File.ReadAllBytes(signatureFilename) : null,
						cert,
						certInclude,
						isAttached,
						addSigner,
						comment,
						uri));
			}
		}

		/// <summary>
		/// Подписывает данные в формате CMS (PKCS#7).
		/// </summary>
		/// <param name="data">Входной поток.</param>
		/// <param name="signature">Существующая подпись, к которой добавляется подписант.</param>
		/// <param name="cert">
		/// ID сертификата, извлеченный функцией GetCertInfo() или имя сертификата в хранилище на сервере для ключей, хранимых на сервере.
		/// </param>
		/// <param name="certInclude">
		/// Указывает возможные варианты помещения сертификата подписывающего лица в конверт, которые доступны в Sarmat.Core.Cryptography.CertInclude
		/// </param>
		/// <param name="isAttached">True, если создается присоединенная подпись, иначе false, если создается отдельная подпись.</param>
		/// <param name="addSigner">Добавить SIGNER ко входящей подписи</param>
		/// <param name="comment">Заголовок создаваемой подписи, используется Microsoft CAPICOM.</param>
		/// <param name="uri">Ссылка на документ.</param>
		/// <returns>Созданная подпись в бинарном формате</returns>
		public Stream Sign2Stream(
			Stream data,
			byte[] signature,
			string cert,
			CertInclude certInclude,
			bool isAttached,
			bool addSigner = false,
			string comment = null,
			string uri = null)
		{
			Stream signStream = null;

			dynamic o = GetRequestObjStream(caMode.mode_streamsign);
			o.certInclude = certInclude;
			o.isAttached = isAttached;
			o.addSigner = addSigner;

			//подпись передается только для отсоединенного режима, чтобы добавить к нему еще одного signer'а
			if (!isAttached)
			{
				if (signature != null && signature.Length > 0)
					o.sendSignData = Convert.ToBase64String(signature);
			}

			o.senderCertId = cert;

			if (!string.IsNullOrEmpty(comment))
				o.comment = comment;

			if (!string.IsNullOrEmpty(uri))
				o.uri = uri;

			RequestJsonStreamOutputStream(o, data, out signStream);

			return signStream;
		}


		/// <summary>
		/// Подписывает данные в формате CMS (PKCS#7).
		/// </summary>
		/// <param name="data">Входной поток.</param>
		/// <param name="signature">Существующая подпись, к которой добавляется подписант.</param>
		/// <param name="cert">
		/// ID сертификата, извлеченный функцией GetCertInfo() или имя сертификата в хранилище на сервере для ключей, хранимых на сервере.
		/// </param>
		/// <param name="certInclude">
		/// Указывает возможные варианты помещения сертификата подписывающего лица в конверт, которые доступны в Sarmat.Core.Cryptography.CertInclude
		/// </param>
		/// <param name="isAttached">True, если создается присоединенная подпись, иначе false, если создается отдельная подпись.</param>
		/// <param name="addSigner">Добавить SIGNER ко входящей подписи</param>
		/// <param name="comment">Заголовок создаваемой подписи, используется Microsoft CAPICOM.</param>
		/// <param name="uri">Ссылка на документ.</param>
		/// <returns>Созданная подпись в бинарном формате</returns>
		public async Task<Stream> Sign2StreamAsync(
			Stream data,
			byte[] signature,
			string cert,
			CertInclude certInclude,
			bool isAttached,
			bool addSigner = false,
			string comment = null,
			string uri = null,
			CancellationToken token = default)
		{
			Stream signStream = null;

			dynamic o = GetRequestObjStream(caMode.mode_streamsign);
			o.certInclude = certInclude;
			o.isAttached = isAttached;
			o.addSigner = addSigner;

			//подпись передается только для отсоединенного режима, чтобы добавить к нему еще одного signer'а
			if (!isAttached)
			{
				if (signature != null && signature.Length > 0)
					o.sendSignData = Convert.ToBase64String(signature);
			}

			o.senderCertId = cert;

			if (!string.IsNullOrEmpty(comment))
				o.comment = comment;

			if (!string.IsNullOrEmpty(uri))
				o.uri = uri;

			signStream = (await RequestJsonStreamOutputStreamAsync(o, data, token)).OutStream;

			return signStream;
		}


		#region Методы соподписи

		/// <summary>
		/// Соподпись данных
		/// </summary>
		/// <param name="signature">Исходная подпись данных</param>
		/// <param name="cert">ID ключа или имя сертификата в хранилище</param>
		/// <param name="certInclude">Указывает возможные варианты помещения сертификата подписывающего лица в конверт, которые доступны в Sarmat.Core.Cryptography.CertInclude</param>
		/// <param name="isAttached">Подпись в присоединенном режиме или нет</param>
		/// <param name="comment">Заголовок создаваемой подписи, используется Microsoft CAPICOM</param>
		/// <param name="uri">Ссылка на документ</param>
		/// <returns>Созданная подпись в бинарном формате</returns>
		public byte[] CoSign(
			Stream signature,
			string cert,
			CertInclude certInclude,
			uint signerIndex,
			bool isAttached,
			string comment = null,
			string uri = null)
		{
			return DataStreamHelper.ReadAllBytes(
				CoSignStream(
					signature, cert, certInclude, signerIndex, isAttached, comment, uri));
		}

		/// <summary>
		/// Соподпись данных
		/// </summary>
		/// <param name="signature">Исходная подпись данных</param>
		/// <param name="cert">ID ключа или имя сертификата в хранилище</param>
		/// <param name="certInclude">Указывает возможные варианты помещения сертификата подписывающего лица в конверт, которые доступны в Sarmat.Core.Cryptography.CertInclude</param>
		/// <param name="isAttached">Подпись в присоединенном режиме или нет</param>
		/// <param name="comment">Заголовок создаваемой подписи, используется Microsoft CAPICOM</param>
		/// <param name="uri">Ссылка на документ</param>
		/// <returns>Созданная подпись в бинарном формате</returns>
		public Stream CoSignStream(
			Stream signature,
			string cert,
			CertInclude certInclude,
			uint signerIndex,
			bool isAttached,
			string comment = null,
			string uri = null)
		{
			Stream resultStream = null;

			dynamic o = GetRequestObjStream(caMode.mode_streamcosign);
			o.certInclude = certInclude;
			o.isAttached = isAttached;

			o.senderCertId = cert;

			if (!string.IsNullOrEmpty(comment))
				o.comment = comment;

			if (!string.IsNullOrEmpty(uri))
				o.uri = uri;

			//mode_streamcosign
			o.signerIndex = signerIndex;

			RequestJsonStreamOutputStream(o, signature, out resultStream);

			return resultStream;
		}

		/// <summary>
		/// Соподпись данных
		/// </summary>
		/// <param name="signature">Исходная подпись данных</param>
		/// <param name="cert">ID ключа или имя сертификата в хранилище</param>
		/// <param name="certInclude">Указывает возможные варианты помещения сертификата подписывающего лица в конверт, которые доступны в Sarmat.Core.Cryptography.CertInclude</param>
		/// <param name="isAttached">Подпись в присоединенном режиме или нет</param>
		/// <param name="comment">Заголовок создаваемой подписи, используется Microsoft CAPICOM</param>
		/// <param name="uri">Ссылка на документ</param>
		/// <returns>Созданная подпись в бинарном формате</returns>
		public byte[] CoSign(
			byte[] signature,
			string cert,
			CertInclude certInclude,
			uint signerIndex,
			bool isAttached,
			string comment = null,
			string uri = null)
		{
			using (MemoryStream ms = new MemoryStream(signature))
			{
				return CoSign(ms, cert, certInclude, signerIndex, isAttached, comment, uri);
			}
		}

		#endregion
	}
}
