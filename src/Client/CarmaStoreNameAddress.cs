namespace Briraria.Carma.Cryptography.Client
{
    using System;
    using System.Text.Json.Serialization;

    /// <summary>
    /// Хранилище сертификатов (имя, расположение, адрес).
    /// </summary>    
    public class CarmaStoreNameAddress
    {
        [JsonIgnore]
        private string _address;

        /// <summary>
        /// Адрес (для защищённого хранилища сертификатов) - в структуре для сериализаци/десериализациии в формате JSON
        /// </summary>
        public string address
        {
            get => _address ?? string.Empty;
            set => _address = value ?? string.Empty;
        }

        /// <summary>
        /// Расположение (в структуре для сериализаци/десериализациии в формате JSON)
        /// </summary>        
        public string location
        {
            get => _location;
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    _location = value;
                }                
            }
        }

        /// <summary>
        /// Имя (в структуре для сериализаци/десериализациии в формате JSON)
        /// </summary>        
        public string name
        {
            get => _name;
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    _name = value;
                }
            }
        }

        [JsonIgnore]
        private string _location = "sscu";

        [JsonIgnore]
        private string _name = "My";

        public CarmaStoreNameAddress() { }

        /// <summary>
        /// Хранилище сертификатов (имя, расположение, адрес).
        /// </summary>
        /// <param name="location">Расположение.</param>
        /// <param name="name">Имя.</param>
        /// <param name="address">Адрес (для защищённого хранилища сертификатов).</param>
        public CarmaStoreNameAddress(string location, string name, string address = null)
        {
            this.location = location;
            this.name = name;
            this.address = address;
        }

        /// <summary>
        /// Сравнивает текущий объект с параметром other.
        /// </summary>
        public bool Equals(CarmaStoreNameAddress other)
        {
            if (other == null) return false;
            return
                string.Equals(location, other.location, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(name, other.name, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(address, other.address, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Сравнивает текущий объект с параметром obj.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as CarmaStoreNameAddress;
            return other != null && Equals(other);
        }

        /// <summary>
        /// Получить хэш данного объекта.
        /// </summary>
        public override int GetHashCode()
        {
            return Tuple.Create(location?.ToLowerInvariant(), name?.ToLowerInvariant(), address?.ToLowerInvariant()).GetHashCode();
        }

        /// <summary>
        /// Получить строковое представление объекта.
        /// </summary>
        public override string ToString()
        {
            string ctx = _location + ":";
            if (!string.IsNullOrEmpty(address))
            {
                ctx = ctx + @"\\" + address + @"\";
            }
            return ctx + _name;
        }
    }
}
