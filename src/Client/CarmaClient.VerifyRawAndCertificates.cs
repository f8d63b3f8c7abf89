using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Briraria.Carma.Cryptography.Client.Converters;

namespace Briraria.Carma.Cryptography.Client
{
    public partial class CarmaClient : CarmaClientBase
    {
        /// <summary>
        /// Вызов функции проверки подписи DataFormat формат подписи 
        /// сырого бинарного массива
        /// </summary>
        /// <param name="data">Данные, для которых выполняется проверка подписи</param>
        /// <param name="signature">Данные подписи</param>
        /// <param name="certId">Идентификатор сертификата проверки подписи</param>
        /// <param name="hashAlg">Доп алгоритм хеширования данных</param>
        /// <returns>VerifyResult - результат проверки подписи</returns>
        public VerifyResult VerifyRaw(byte[] data, byte[] signature, string certId, string hashAlg = null)
        {
            //вызов вспомогательной функции
            var requestObj = GetRequestObj(caMode.mode_VerifyRaw);

            //заполнение остальных полей запроса
            requestObj.senderCertId = certId;
            requestObj.sendSignData = System.Convert.ToBase64String(signature);
            requestObj.isAttached = false;

            //добавление параметра "Алгоритм хеширования"
            if (!String.IsNullOrEmpty(hashAlg))
            {
                requestObj.hashAlg = hashAlg;
            }

            var responseObj = RequestJsonBin(requestObj, data);

            JObject verifyResult = responseObj["verifyResult"];
            return VerifyResult.ParseDictionary(verifyResult.ToDictionaryRecursive());
        }

        /// <summary>
        /// Вызов функции проверки подписи DataFormat формат подписи 
        /// сырого бинарного массива асинхронно
        /// </summary>
        /// <param name="data">Данные, для которых выполняется проверка подписи</param>
        /// <param name="signature">Данные подписи</param>
        /// <param name="certId">Идентификатор сертификата проверки подписи</param>
        /// <param name="hashAlg">Доп алгоритм хеширования данных</param>
        /// <returns>VerifyResult - результат проверки подписи</returns>
        public async Task<VerifyResult> VerifyRawAsync(System.IO.Stream data,
            byte[] signature,
            string certId,
            string hashAlg = null,
            System.Threading.CancellationToken token = default(System.Threading.CancellationToken))
        {
            //вызов вспомогательной функции
            var requestObj = GetRequestObj(caMode.mode_VerifyRaw);

            //заполнение остальных полей запроса
            requestObj.senderCertId = certId;
            requestObj.sendSignData = System.Convert.ToBase64String(signature);
            requestObj.isAttached = false;

            //добавление параметра "Алгоритм хеширования"
            if (!String.IsNullOrEmpty(hashAlg))
            {
                requestObj.hashAlg = hashAlg;
            }

            var responseObj = await RequestJsonBinAsync(requestObj, Helpers.DataStreamHelper.ReadAllBytes(data), token);

            //когда поток не нужен закрываем его
            data.Close();

            JObject verifyResult = responseObj.Res["verifyResult"];
            return VerifyResult.ParseDictionary(verifyResult.ToDictionaryRecursive());
        }

        /// <summary>
        /// Возвращает список адресов сертификатов из конгверта
        /// </summary>
        /// <param name="fileName">полное имя файла с обернутыми данными</param>
        /// <returns>Список адресов сертификатов из конверта</returns>
        public string[] GetRecipientsList(string fileName)
        {
            //весь файл в массив байт
            var dataToEncode = System.IO.File.ReadAllBytes(fileName);

            return GetRecipientsList(dataToEncode);
        }

        /// <summary>
        /// Возвращает список адресов сертификатов из конгверта асинхронно
        /// </summary>
        /// <param name="fileName">полное имя файла с обернутыми данными</param>
        /// <returns>Список адресов сертификатов из конверта</returns>
        public async Task<string[]> GetRecipientsListAsync(string fileName, System.Threading.CancellationToken token = default(System.Threading.CancellationToken))
        {
            //получаем поток для дешифруемых данных
            using (var streamData = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
            {
                return await GetRecipientsListAsync(streamData, token);
            }
        }

        /// <summary>
        /// Вызов функции определения получателя из конверта
        /// </summary>
        /// <param name="encodedData">проверяемые данные</param>
        /// <returns>массив адресов сертификатов из конверта</returns>
        public string[] GetRecipientsList(byte[] encodedData)
        {
            //вызов вспомогательной функции
            var requestObj = GetRequestObj(caMode.mode_getreciplist);

            var responseObj = RequestJsonBin(requestObj, encodedData);

            return ResultArrayToStringArray(responseObj["certificates"]);
        }
        
        /// <summary>
        /// Вызов функции определения получателя из конверта
        /// </summary>
        /// <param name="streamData">проверяемые данные</param>
        /// <returns>массив адресов сертификатов из конверта</returns>
        public async Task<string[]> GetRecipientsListAsync(System.IO.Stream streamData, System.Threading.CancellationToken token = default(System.Threading.CancellationToken))
        {
            //вызов вспомогательной функции
            var requestObj = GetRequestObj(caMode.mode_getreciplist);

            var responseObj = await RequestJsonBinAsync(requestObj, Helpers.DataStreamHelper.ReadAllBytes(streamData), token);

            //когда поток не нужен закрываем его
            streamData.Close();

            return ResultArrayToStringArray(responseObj.Res["certificates"]);
        }

        /// <summary>
        /// Вызов функции регистрации сертификата и закрытого ключа под карточкой
        /// </summary>
        /// <param name="cert">сертификат + закрытый ключ в формате Pkcs #12 </param>
        /// <param name="password">пароль защиты закрытого ключа от сертификата</param>
        /// <returns>Список идентификаторов установленных сертификатов</returns>
        public CertInfo[] SetCertWithPrivateKey(byte[] cert, string password)
        {
            //вызов вспомогательной функции
            var requestObj = GetRequestObj(caMode.mode_setcertpk);

            //дополнительный параметр - пароль зашиты
            if (!String.IsNullOrEmpty(password))
            {
                (requestObj as IDictionary<string, object>).Add("params", System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(password)));
            }

            var responseObj = RequestJsonBin(requestObj, cert);

            object[] infos = ResultArrayToObjectArray(responseObj["certInfos"]);
            return infos.Select(p => CertInfo.ParseDictionary(((JObject)p).ToDictionaryRecursive())).ToArray();
        }

        /// <summary>
        /// Вызов функции регистрации сертификата
        /// </summary>
        /// <param name="cert">сертификат в формате Pkcs #7 или в формате Pkcs #12</param>
        /// <returns>Список идентификаторов установленных сертификатов</returns>
        public CertInfo[] SetCert2(byte[] cert)
        {
            //вызов вспомогательной функции
            var requestObj = GetRequestObj(caMode.mode_setcert2);

            var responseObj = RequestJsonBin(requestObj, cert);

            object[] infos = ResultArrayToObjectArray(responseObj["certInfos"]);
            return infos.Select(p => CertInfo.ParseDictionary(((JObject)p).ToDictionaryRecursive())).ToArray();
        }

        /// <summary>
        /// Вызов функции регистрации сертификата асинхронно
        /// </summary>
        /// <param name="cert">сертификат в формате Pkcs #7 или в формате Pkcs #12 </param>
        /// <returns>Список идентификаторов установленных сертификатов</returns>
        public async Task<CertInfo[]> SetCert2Async(byte[] cert, System.Threading.CancellationToken token = default(System.Threading.CancellationToken))
        {
            //вызов вспомогательной функции
            var requestObj = GetRequestObj(caMode.mode_setcert2);

            var responseObj = await RequestJsonBinAsync(requestObj, cert, token);

            object[] infos = ResultArrayToObjectArray(responseObj.Res["certInfos"]);
            return infos.Select(p => CertInfo.ParseDictionary(((JObject)p).ToDictionaryRecursive())).ToArray();
        }

        /// <summary>
        /// Функция разбора формата обычного сертификата х509
        /// </summary>
        /// <param name="cert">сертификат </param>
        /// <returns>массив с описанием</returns>
        public CertInfo[] ParseCert(byte[] cert)
        {
            return CallParseCertSelectedMode(cert, caMode.mode_parsecert);
        }

        /// <summary>
        /// Функция разбора формата обычного сертификата х509
        /// </summary>
        /// <param name="cert">сертификат </param>
        /// <returns>массив с описанием</returns>
        public async Task<CertInfo[]> ParseCertAsync(byte[] cert,
            System.Threading.CancellationToken token = default(System.Threading.CancellationToken))
        {
            //вызов вспомогательной функции
            return await CallParseCertSelectedModeAsync(cert, caMode.mode_parsecert, token);
        }

        /// <summary>
        /// Функция разбора формата атрибутного сертификата х509
        /// </summary>
        /// <param name="cert">сертификат </param>
        /// <returns>объект с описанием атрибутного сертификата</returns>
        public AttrCertInfo ParseAttrCert(byte[] cert)
        {
            var requestObj = GetRequestObj(caMode.mode_parseAttrCert);
            var responseObj = RequestJsonBin(requestObj, cert);

            return AttrCertInfo.ParseDictionary(((JObject)responseObj["attrCertInfo"]).ToDictionaryRecursive());
        }

        /// <summary>
        /// Функция разбора формата атрибутного сертификата х509 асинхронно
        /// </summary>
        /// <param name="cert">сертификат </param>
        /// <returns>объект с описанием атрибутного сертификата</returns>
        public async Task<AttrCertInfo> ParseAttrCertAsync(byte[] cert,
            System.Threading.CancellationToken token = default(System.Threading.CancellationToken))
        {
            var requestObj = GetRequestObj(caMode.mode_parseAttrCert);
            var responseObj = await RequestJsonBinAsync(requestObj, cert, token);

            return AttrCertInfo.ParseDictionary(((JObject)responseObj.Res["attrCertInfo"]).ToDictionaryRecursive());
        }
    }
}
