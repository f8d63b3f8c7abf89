using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

namespace Briraria.Carma.Cryptography.Client
{
    /// <summary>
    /// Объект-обёртка, имитирующий COM-объект класса CarmaClient
    /// Имеет полностью идентичный состав методов и свойств
    /// Фактически вызывает методы XmlRpcClient, чтобы отправить
    /// запрос по JSONRPC в кмд-carma
    /// </summary>
    public partial class CarmaClient : CarmaClientBase
    {
        /// <summary>
        /// Хранилище, выбранное сертификатом (CarmaX509Certificate.SelectStore); null - CurrentUser
        /// </summary>
        public PKI.CarmaX509Store CurrentCertStore { get; set; }

        /// <summary>
        /// Устанавливает хранилище ключей WindiwsCertsStore
        /// </summary>
        /// <param name="location">CurrentUser или LocalMachine</param>
        /// <param name="address">Перечисление "Subject|" в SSL-OP_Windows_Certs, перечисление Thumbprint. через запятую</param>
        public async Task<string[]> GetStoreAddressesAsync(string location, string address, CancellationToken token = default(CancellationToken))
        {
            dynamic request = GetRequestObj(caMode.mode_enumstore);
            request.storeAddress = new { location, address, timeout = "" };
            var response = await RequestJsonAsync(request, token);
            return ResultArrayToStringArray(response.Res["stores"]);
        }

        /// <summary>
        /// Возвращает информацию о сертификатах в списке
        /// </summary>
        /// <param name="certIds">
        /// Идентификаторы сертификатов, один из которых должен использоваться 
        /// для преобразования блока ключей. through ';'.
        /// </param>
        /// <param name="checkValidity">
        /// Признак того, возвращать ли только информацию о сертификатах, находящихся в настоящий момент 
        /// в срок действия: Да - возвращать только действующие сертификаты.           
        /// </param>
        public async Task<CertInfo[]> GetCertInfosAsync(string[] certIds, bool checkValidity, CancellationToken token = default(CancellationToken))
        {
            dynamic request = GetRequestObj(caMode.mode_getcertinfo2multy);
            request.senderCertId = string.Join(";", certIds);
            request.needExtraction = checkValidity;
            var response = await RequestJsonAsync(request,token);
            object[] certInfos = ResultArrayToObjectArray(response.Res["certInfos"]);
            List<CertInfo> returnValue = new List<CertInfo>();
            try
            {
                foreach (var js in certInfos)
                {
                    CertInfo cert = CertInfo.ParseDictionary(Converters.SJsonConverter.ToDictionaryRecursive((Newtonsoft.Json.Linq.JObject)js));
                    returnValue.Add(cert);
                }
            }
            catch (System.InvalidOperationException)
            {

            }
            return returnValue.ToArray();
        }
        
        /// <summary>
        /// Конвертирует файл в base64 и отпарвляет его на сервер, в ответ получает input, output в base64. переконвертирует.
        /// </summary>
        public async Task<string[]> ProcessRequestAsync(Stream streamData, CancellationToken token = default(CancellationToken))
        {
            dynamic request = GetRequestObj(caMode.mode_unpack);
            if(CurrentCertStore != null)
                request.storeAddress = CurrentCertStore.Location + "|" + CurrentCertStore.Name + "|5000";
            else
                request.storeAddress = "CurrentUser|";

            request.data = Helpers.BrirariaBase64Utils.ToBase64(streamData);
            request.checkValidity = false;
            var response = await RequestJsonAsync(request,token);
            return ResultArrayToStringArray(response.Res,
                "in", "out", "certBlobBase64", "info");
        }

        /// <summary>
        /// Обрабатывает данные ФСС через zip-кодает, декодает
        /// </summary>
        public async Task<string[]> ProcessDataFssAsync(Stream streamData, CancellationToken token = default(CancellationToken))
        {
            dynamic request = GetRequestObj(caMode.mode_unpack);
            if(CurrentCertStore != null)
                request.storeAddress = CurrentCertStore.Location + "|" + CurrentCertStore.Name + "|5000";
            else
                request.storeAddress = "CurrentUser|";
            request.data = Helpers.BrirariaBase64Utils.ToBase64(streamData);
            request.checkValidity = false;
            var response = await RequestJsonAsync(request, token);
            return ResultArrayToStringArray(response.Res,
                "in", "out", "certBlobBase64", "info");
        }
    }
}
