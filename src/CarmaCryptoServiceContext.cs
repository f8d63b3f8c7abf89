/*
 * Holds the service connection settings and the client built from them. The constructor stores the
 * server, log file, log mode and timestamp address. Init then formats these into a
 * semicolon-separated init string and creates the CarmaClient that every context object calls.
 * DefaultInstance creates one shared context with the parameterless settings. The image file,
 * ratio and silent flag take effect only when Init runs, so changing them later needs another
 * Init, which also replaces the client and the client ID.
 */
using System;
using Briraria.Carma.Cryptography.Client;
using System.IO;
using System.Globalization;

namespace Briraria.Carma.Cryptography
{
    /// <summary>
    /// 用來提供 CA 通訊端的基本設置 LOG ... 等設置，當然也包括其它例如加簽時需要提供的備註 URI 等通用信息的設置
    /// 如果你對 CA 加解密操作的預設並無設置需求你可以直接調用<see cref="DefaultInstance"/>來獲取CA上下文操作實例。
    /// </summary>
    public class CarmaCryptoServiceContext
    {
        /// <summary>
        /// Public and replaced by each Init call; objects reach it through their context, so they
        /// pick up the new client.
        /// </summary>
        public CarmaClient CarmaClient;

        /// <summary>
        /// 唯一辨識碼，有申請需要，可事先申請好取得，或由加密服務產生皆可
        /// </summary>
        private string clientId;

        /// <summary>
        /// 標誌當前顯像服務是否釋放過一次
        /// </summary>
        private bool released = false;

        internal const string FunctionDoneResult = "DONE";

        /// <summary>
        /// LOG 模式 decide CMS servers write operation log or error log
        /// </summary>
        public CarmaCryptoServiceLogMode LogMode
        {
            get;
            private set;
        }

        /// <summary>
        /// 存放 LOG 的檔案
        /// </summary>
        public string LogFile
        {
            get;
            private set;
        }

        /// <summary>
        /// 獲取服務的 URL 位址
        /// </summary>
        public string ServerAddress
        {
            get;
            private set;
        }

        /// <summary>
        /// 用來產生時戳請求的 URL 位址
        /// <remarks><see cref="ServerAddress"/>為CA操作的位置(會繞道RABetweenServer而不是 LRA or NRA 的 Web Server)</remarks>
        /// </summary>
        public string TSPServerAddress
        {
            get;
            private set;
        }

        /// <summary>
        /// 返回一個簵短可直接使用的CA通訊端上下文物件(目的是有些簡單功能不想另外實例化又懶得去除冗長的參數例如 CarmaCipher
        /// </summary>
        public static CarmaCryptoServiceContext DefaultInstance
        {
            get
            {
                // Created on first access; later calls return the same object.
                if (defaultInstance == null)
                {
                    defaultInstance = new CarmaCryptoServiceContext();
                }

                return defaultInstance;
            }
        }

        private static CarmaCryptoServiceContext defaultInstance;

        /// <summary>
        /// CA 通訊端上下文
        /// </summary>
        public CarmaCryptoServiceContext() :
            this(
                CarmaClientBase.DefaultUrl,
                string.Empty,
                CarmaCryptoServiceLogMode.NO,
                string.Empty)
        {
        }

        /// <summary>
        /// 連線密碼文字串記，如有需要例如使用遠端服務則要自已事先去申請取得 (暫時保留作為未來加密連線因子)
        /// </summary>
        public string CryptoInitString = string.Empty;

        /// <summary>
        /// PKI 設置文字串，僅作為自建伺服 LDAP 使用
        /// </summary>
        public string PKIInitString = string.Empty;

        /// <summary>
        /// 是否顯示圖章延伸屬性設置視窗(這個屬性會在其它地方被用到)
        /// </summary>
        public bool ShowGraphSignExtensionDilog = true;

        /// <summary>
        /// 獲取或設置一開始顯示的圖章檔案
        /// </summary>
        public string GraphSignExtensionInitialImageFile = string.Empty;

        /// <summary>
        /// 獲取或設置顯示圖章 cell 是 w/h ratio 的比例預設為2
        /// </summary>
        public double GraphSignExtensionInitialImageRatio = 2;

        /// <summary>
        /// CA 通訊端上下文
        /// </summary>
        /// <param name="serverAddress">CA 伺服器的 IP 位置</param>
        /// <param name="logFile">LOG檔案的路徑</param>
        /// <param name="logMode">日期輸出登錄模式</param>
        /// <param name="tsaAddress"><see cref="TSPServerAddress"/></param>
        public CarmaCryptoServiceContext(string serverAddress, string logFile, CarmaCryptoServiceLogMode logMode, string tsaAddress)
        {
            this.ServerAddress = serverAddress;
            this.LogFile = logFile;
            this.LogMode = logMode;
            this.TSPServerAddress = tsaAddress;
            // Init runs inside the constructor. Field initializers such as the image ratio are
            // already applied, but values the caller assigns afterwards are not yet included.
            this.Init();
        }

        /// <summary>
        /// 初始化 CA 通訊端與連線的設置
        /// </summary>
        public virtual void Init()
        {
            clientId = Guid.NewGuid().ToString();
            var initStr = this.GetInitString();
            // Each Init call replaces any earlier client with a new one.
            CarmaClient = new CarmaClient(ServerAddress, initStr);
        }

        /// <summary>
        /// 獲取 CA 通訊端的初始化字串
        /// </summary>
        /// <returns>返回 CA 通訊端初始化字串</returns>
        protected virtual string GetInitString()
        {
            // The log mode is written by enum name and the ratio in the invariant number format;
            // with default settings the prefix ends LOGMODE="NO";GSAR=2;.
            var initString = string.Format("SERVER=\"{0}\";LOGFILE=\"{1}\";LOGMODE=\"{2}\";GSAR={3};", ServerAddress, LogFile, Enum.GetName(typeof(CarmaCryptoServiceLogMode), LogMode), GraphSignExtensionInitialImageRatio.ToString(CultureInfo.InvariantCulture));
            // A configured image file that does not exist is cleared in the field itself, so later
            // Init calls also drop that path.
            if (!string.IsNullOrEmpty(GraphSignExtensionInitialImageFile) && !File.Exists(GraphSignExtensionInitialImageFile))
            {
                GraphSignExtensionInitialImageFile = string.Empty;
            }

            // The TSP_URL entry appears only when a timestamp address is set.
            if (!string.IsNullOrEmpty(TSPServerAddress))
            {
                initString += string.Format("TSP_URL=\"{0}\";", TSPServerAddress);
            }

            // GSSILENT is added only when the image dialog is turned off.
            if (!ShowGraphSignExtensionDilog)
            {
                initString += "GSSILENT=TRUE;";
            }

            if (!string.IsNullOrEmpty(GraphSignExtensionInitialImageFile) && File.Exists(GraphSignExtensionInitialImageFile))
            {
                initString += string.Format("GSIMAGE=\"{0}\";", GraphSignExtensionInitialImageFile);
            }

            // CLIENT_ID is always the last entry.
            initString += string.Format("CLIENT_ID=\"{0}\";", clientId);
            return initString;
        }

        /// <summary>
        /// 返回一個暫存的檔名
        /// </summary>
        /// <returns>隨機暫存的檔名</returns>
        public virtual string GetTempFileName()
        {
            // Path.GetTempFileName creates an empty file. Deleting it leaves only the unique name,
            // so the caller gets a path that does not exist yet.
            var tempFile = Path.GetTempFileName();
            if (File.Exists(tempFile))
            {
                File.Delete(tempFile);
            }

            return tempFile;
        }

        /// <summary>
        /// 關閉 CA 通訊端上下文物件以釋放其資源
        /// </summary>
        public void Release()
        {
            // Only the released flag changes, and a second call does nothing; the finalizer also
            // calls it when the object is collected.
            if (!released)
            {
                this.released = true;
            }
        }

        /// <summary>
        /// 釋放ClientContext通訊端上下文物件的資源
        /// </summary>
        ~CarmaCryptoServiceContext()
        {
            this.Release();
        }

    }
}
