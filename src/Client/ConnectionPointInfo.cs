/*
 * Describes the service's connection points, each a protocol with its URL, description and access
 * token, as read from a JSON record in a named shared memory object. Load opens the Global\ name
 * and falls back to the Local\ name, reads a fixed 64 KiB view and deserializes it as UTF-8 JSON.
 */
namespace Briraria.Carma.Cryptography.Client
{
    using Briraria.Carma.Cryptography.Std.Client.Extensions;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Serialization;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.MemoryMappedFiles;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;

    /// <summary>
    /// Описание точки подключения
    /// </summary>
    public class ConnectionPointInfo
    {
        public string protocol { get; set; }

        public string url { get; set; }

        public string description { get; set; }

        public string accessToken { get; set; }
    }

    /// <summary>
    /// Описание точек подключения 
    /// </summary>
    public class ServiceRegInfo
    {
        public ServiceRegInfo()
        {
            version = 1;
        }
        public List<ConnectionPointInfo> connectionPoints { get; set; }

        public int version { get; set; }

        public ConnectionPointInfo GetConnectionPoint(string protocol)
        {
            // Returns the first point whose protocol equals the argument exactly (ordinal,
            // case-sensitive), or null if none matches; connectionPoints must be set.
            return connectionPoints.Find(p => p.protocol == protocol);
        }

        public static ServiceRegInfo Deserialize(byte[] dataBytes)
        {
            var json = Encoding.UTF8.GetString(dataBytes);
            var res = JsonConvert.DeserializeObject<ServiceRegInfo>(json);
            return res;
        }

        public static ServiceRegInfo Load(string mmfObjectName)
        {
            var globalMMFObject = $"Global\\{mmfObjectName}";
            var localMMFObject = $"Local\\{mmfObjectName}";


            try
            {
                return _Load(globalMMFObject);
            }
            catch (FileNotFoundException)
            {
                // Only a missing global object triggers this fallback; any other error, or a
                // missing local object, propagates.
                return _Load(localMMFObject);
            }
        }

        private const int MMF_OBJECT_SIZE = 64 * 1024;

        private static ServiceRegInfo _Load(string mmfObjectFullPath)
        {
            using (var mmf = MemoryMappedFile.OpenExisting(mmfObjectFullPath))
            using (var stream = mmf.CreateViewStream(0, MMF_OBJECT_SIZE))
            {
                var dataBytes = new byte[MMF_OBJECT_SIZE];
                // The whole 64 KiB buffer is passed to Deserialize, not just the count this read
                // returned.
                stream.Read(dataBytes, 0, MMF_OBJECT_SIZE);
                return Deserialize(dataBytes);
            }
        }
    }
}
