/*
 * Configures a client for a service reached by URL. The constructors and the InitString setter
 * pass a URL and a semicolon-separated settings string through ParseInitString and
 * GetLocalhostUrl, which settle _url and _accessToken. When the address is empty or local, they
 * fall back to the "carma" service registry entry. GetRequestObj packs the client id, the store
 * set and the normalized settings into a dynamic request object that PingService sends, while
 * CheckVersion rejects a service older than MinimumRequiredVersion. Static helpers turn dynamic
 * JSON results into arrays.
 */
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using System;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace Briraria.Carma.Cryptography.Client {
    public partial class CarmaClient : CarmaClientBase {
        /// <summary>
        /// Always seeds the store set with one default CarmaStoreNameAddress, then resolves
        /// whatever _url already holds.
        /// </summary>
        public CarmaClient() {
            _currentStores = new HashSet<CarmaStoreNameAddress> { new CarmaStoreNameAddress() };
            GetLocalhostUrl();
        }

        /// <summary>
        /// A set, so adding a store equal to one already present has no effect; CurrentStores and
        /// GetRequestObj hand out copies of it.
        /// </summary>
        private HashSet<CarmaStoreNameAddress> _currentStores;
        /// <summary>
        /// Compared in CheckVersion through System.Version, so it must keep a dotted numeric form.
        /// </summary>
        public const string MinimumRequiredVersion = "56.0.96";
        public List<CarmaStoreNameAddress> CurrentStores { get { return _currentStores.ToList(); } }

        public string UrlAddress { get { return _url; } set { _url = value; } }

        public string InitString {
            get { return _extInitParams; }
            // The raw value is stored first; ParseInitString replaces it with the normalized form
            // only if parsing succeeds, and may also change _url.
            set { _extInitParams = value; ParseInitString(value); }
        }

        /// <summary> Инициализация КАРМА-клиента.
        /// По входному параметру url определяем расположение КАРМА-сервиса (протокол, ip, порт). Остальные настройки берём из служебных документов.
        /// </summary>
        public CarmaClient(string url, string extInitParams) : this(url) {
            // Runs after this(url) has resolved the URL, so a SERVER entry in extInitParams
            // overrides url and resolution repeats.
            _extInitParams = extInitParams;
            ParseInitString(extInitParams);
        }

        public CarmaClient(string url) : this() {
            // An empty url leaves _url as the parameterless constructor left it.
            if (string.IsNullOrEmpty(url))
                return;
            _url = url;
            GetLocalhostUrl();
        }

        private string _extInitParams = string.Empty;
        /// <summary>
        /// 1024 * 4096 = 4,194,304 bytes.
        /// </summary>
        public int StreamBufferSize = 1024 * 4096;
        /// <summary>
        /// A fresh GUID per instance, so two clients never share an id; it also fills an empty or
        /// missing CLIENT_ID in the settings string.
        /// </summary>
        public string ClientId = "CarmaClient[.Net Standard]_" + Guid.NewGuid().ToString();

        public static bool IsMono() {
            // Detects Mono by whether the type Mono.Runtime can be resolved.
            return Type.GetType("Mono.Runtime") != null;
        }

        public static string[] ResultArrayToStringArray(object array) {
            return CarmaClient.ResultArrayToObjectArray(array).Select(o => o.ToString()).ToArray();
        }

        /// <summary>
        /// Значения полей names объекта результата в виде строк
        /// </summary>
        public static string[] ResultArrayToStringArray(dynamic obj, params string[] names) {
            // Indexes obj by each name; a missing or null field yields null in that slot instead
            // of throwing.
            return names.Select(n => (string)obj[n]?.ToString()).ToArray();
        }

        public static object[] ResultArrayToObjectArray(dynamic array) {
            // On Mono the dynamic value is enumerated directly; elsewhere it goes through
            // ToObject, the Newtonsoft JToken conversion.
            if (CarmaClient.IsMono()) {
                return Enumerable.ToArray<object>(array);
            } else {
                return array.ToObject<List<object>>().ToArray();
            }
        }

        public void GetLocalhostUrl() {
            string protocol = string.Empty, address = string.Empty, hostName = string.Empty, path = string.Empty;
            string portStr = "";
            // Without the separator nothing is parsed, address stays empty, and the registry
            // lookup below runs with protocol "http".
            if (_url.Contains(AddressParser.ProtocolSeparator))   // значит, присутствует протокол
            {
                protocol = _url.Split(new char[] { ':' })[0];
                address = _url.Substring(protocol.Length + AddressParser.ProtocolSeparator.Length);
                if (address.Contains("/")) // значит, присутствует path
                {
                    hostName = address.Split(new char[] { '/' })[0];
                    path = address.Substring(hostName.Length);
                }
                else {
                    hostName = address;
                    path = "/";
                }
                // Only the first two colon-separated parts are used as host and port.
                if (hostName.Contains(":")) // значит, указан порт (если не указан, то будет использоваться либо 80-й, либо 443-й порт)
                {
                    string[] hostAndPort = hostName.Split(new char[] { ':' });
                    hostName = hostAndPort[0];
                    portStr = hostAndPort[1];
                }
            }
            // Host "localhost" with protocol "http" and no port counts as local; adding port
            // "8080" keeps the URL as given; with a protocol not starting with "http", localhost
            // is local even with a port.
            var isLocalUrl = (hostName == "localhost" || hostName == "127.0.0.1") && (!protocol.StartsWith("http") || string.IsNullOrEmpty(portStr)); // для http-протокола также важно присутствие порта
            if (string.IsNullOrEmpty(address) || isLocalUrl) {
                if (string.IsNullOrEmpty(protocol))
                    protocol = "http";
                // Any failure in the lookup is swallowed, leaving _url and the token as they were.
                try {
                    // определяем по служебным документам расположение сервиса с заданным протоколом
                    var registryService = ServiceRegInfo.Load("carma");
                    var connPoint = registryService.GetConnectionPoint(protocol);
                    if (connPoint != null) {
                        // For other protocols only the access token is taken and the URL is kept;
                        // for http, the parsed path is appended to the registry URL.
                        if (protocol.StartsWith("http")) {
                            // localhost заменяем на 127.0.0.1, т.к. сервис прослушивает только IPv4
                            _url = connPoint.url.Replace("://localhost", "://127.0.0.1") + path;
                        }
                        _accessToken = connPoint.accessToken;
                    }
                } catch (Exception) {
                }
            }
        }

        public void SetStores(CarmaStoreNameAddress[] additionalStores) {
            // Replaces rather than extends the previous set, re-adding the default store first;
            // additionalStores must not be null, since it is enumerated.
            _currentStores = new HashSet<CarmaStoreNameAddress>();
            _currentStores.Add(new CarmaStoreNameAddress());
            foreach (var s in additionalStores)
                _currentStores.Add(s);
        }

        /// <summary> 
        /// Проверяем, допустим ли данный метод для указанного протокола. 
        /// </summary>
        public bool CanDo(string methodName) {
            // Returns true for every method name.
            return true;
        }

        private bool PropertyIsNull(object d, string propertyName) {
            // True when d has no public property with exactly that name, or when that property's
            // value is null.
            return d.GetType().GetProperties().FirstOrDefault(p => p.Name.Equals(propertyName)) == null || d.GetType().GetProperties().FirstOrDefault(p => p.Name.Equals(propertyName)).GetValue(d, null) == null;
        }

        private void ParseInitString(string initStr) {
            if (string.IsNullOrEmpty(initStr)) {
                GetLocalhostUrl();
                return;
            }
            try {
                // The trailing ';' makes the split end with an empty entry, which is skipped.
                if (initStr[initStr.Length - 1] != ';')
                    initStr = initStr + ';';
                string[] propStrings = initStr.Split(new char[] { ';' });
                Dictionary<string, string> propDict = new Dictionary<string, string>();
                foreach (var propStr in propStrings) {
                    if (!string.IsNullOrEmpty(propStr)) {
                        // Splits on the first '=' only, so values may contain '='; an entry
                        // without '=' makes propPair[1] throw, which ends the whole parse.
                        string[] propPair = propStr.Split(new char[] { '=' }, 2);
                        string propName = propPair[0];
                        string propValue = propPair[1];
                        // Takes effect at once, with surrounding double quotes stripped, even if a
                        // later entry aborts the parse.
                        if (propName == "SERVER")
                            _url = propValue.Trim(new char[] { '"' });
                        if (propName == "CLIENT_ID" && string.IsNullOrEmpty(propValue))
                            propValue = ClientId;
                        // A repeated name throws here, ending the parse with _extInitParams left
                        // as it was.
                        propDict.Add(propName, propValue);
                    }
                }
                if (!propDict.ContainsKey("CLIENT_ID"))
                    propDict.Add("CLIENT_ID", ClientId);
                // Rejoins the pairs with ';' and no trailing separator; the stored SERVER value
                // keeps its quotes.
                _extInitParams = string.Join(";", propDict.Select(p => p.Key + "=" + p.Value).ToArray());
                // Resolves again with the possibly new _url.
                GetLocalhostUrl();
            } catch (Exception) {
            }
        }

        internal dynamic GetRequestObj(caMode mode, bool streamed = false) {
            dynamic request = new ExpandoObject();
            request.mode = mode;
            request.clientId = ClientId;
            // ToArray takes a snapshot, so later SetStores calls do not change an already built
            // request.
            request.currentStores = _currentStores.ToArray();
            request.extInitParams = _extInitParams ?? string.Empty;
            if (streamed) {
                request.streamId = 0;
                request.streamFinalChunk = false;
            }

            return request;
        }

        internal dynamic GetRequestObjStream(caMode mode) {
            return GetRequestObj(mode, true);
        }

        /// <summary>
        /// Проверяет/пробуждает службу КАРМА
        /// </summary>
        public bool PingService(bool checkVersion, out string error) {
            // Uses the test-connection mode; any exception from the request or the version check
            // turns into false, with its full text in error.
            dynamic request = GetRequestObj(caMode.mode_testconn);
            error = string.Empty;
            try {
                RequestJson(request);
                if (checkVersion)
                    CheckVersion();
                return true;
            } catch (Exception ex) {
                error = ex.ToString();
                return false;
            }
        }

        /// <summary>
        /// Проверяет версию сервиса КАРМА и выбрасывает exception, если версия сервиса ниже минимальной
        /// </summary>
        public void CheckVersion() {
            try {
                // Sends a GET to the service URL itself with the access token and expects a JSON
                // body holding a carmaVersion string.
                using (var hr = CarmaRequest.CarmaRequest.Create(_url, _accessToken)) {
                    hr.Method = "GET";
                    string data;
                    using (var response = hr.GetResponseStream()) {
                        using (var reader = new StreamReader(response))
                            data = reader.ReadToEnd();
                    }
                    dynamic service_info = JsonConvert.DeserializeObject<dynamic>(data);
                    var serviceVersion = (string) service_info["carmaVersion"];
                    // A service at "56.0.95" is below "56.0.96" and throws; "57.0" passes, because
                    // the major part is compared first.
                    if (Version.Parse(CarmaClient.MinimumRequiredVersion) > Version.Parse(serviceVersion))
                        throw new Exception(string.Format("Клиент не поддерживает версию сервиса КАРМА ({0}). Необходима версия не ниже {1}", serviceVersion, CarmaClient.MinimumRequiredVersion));
                }
            } catch (Exception ex) {
                // Every failure, including network, JSON and version-parse errors and the version
                // check itself, is rethrown as CarmaServiceException carrying only the message.
                throw new CarmaServiceException(ex.Message);
            }
        }
    }
}
