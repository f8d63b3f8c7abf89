/*
 * Names certificate store locations as the integers 0 to 9, each tagged with a short code.
 */
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;

namespace Briraria.Carma.Cryptography.PKI
{
    public enum CarmaStoreLocation : int
    {
        /// <summary>
        /// The codes live in Description attributes that reflection or TypeDescriptor can read; the
        /// code for None is empty.
        /// </summary>
        [Description("")]
        None = 0,
        [Description("sscu")]
        CurrentUser = 1,
        [Description("sscs")]
        CurrentService = 2,
        [Description("sslm")]
        LocalMachine = 3,
        [Description("sslmgp")]
        LocalMachineGroupPolicy = 4,
        [Description("sscugp")]
        CurrentUserGroupPolicy = 5,
        [Description("sss")]
        Services = 6,
        [Description("ssu")]
        Users = 7,
        [Description("sslme")]
        LocalMachineEnterprise = 8,
        [Description("remote")]
        Remote = 9
    }
}
