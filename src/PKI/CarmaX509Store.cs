/*
 * A certificate store of the service, named by its location and name.
 */
using System.ComponentModel;
using System.Reflection;

namespace Briraria.Carma.Cryptography.PKI
{
    public class CarmaX509Store
    {
        public CarmaX509Store(CarmaStoreLocation location, string name)
        {
            Location = location;
            Name = name;
        }

        public CarmaStoreLocation Location { get; private set; }

        public string Name { get; private set; }

        /// <summary>
        /// The location as the service writes it: the Description code of <see cref="CarmaStoreLocation"/>.
        /// </summary>
        public string LocationCode
        {
            get
            {
                var attribute = typeof(CarmaStoreLocation).GetField(Location.ToString()).GetCustomAttribute<DescriptionAttribute>();
                return attribute == null ? string.Empty : attribute.Description;
            }
        }
    }
}
