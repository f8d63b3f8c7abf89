/*
 * Declares the signing, hashing and verification contract that a crypto provider implements, plus
 * a COM dispatch interface for the event raised when a certificate is needed.
 */
using System;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;
using Oid = System.ValueTuple<string, string>;

using Briraria.Carma.Cryptography.PKI;

namespace Briraria.Carma.Cryptography
{
    public interface ICarmaCryptoProvider
    {
        byte[] SignData(byte[] data, string certId, CarmaHashAlgorithm hashAlgorithm = null);
        byte[] SignData(byte[] data, CarmaX509Certificate certificate, CarmaHashAlgorithm hashAlgorithm = null);
        byte[] HashData(byte[] data, CarmaHashAlgNameIdentifierType algorithmIdentifierType, object algorithmIdentifier);
        byte[] SignHash(byte[] computedHash, CarmaX509Certificate certificate);
        bool VerifyData(byte[] data, string signatureBase64ValueString, string certBase64RawDataString, out string errorMsg, CarmaHashAlgorithm hashAlgorithm = null);
        bool VerifyData(byte[] data, byte[] signatureValue, string certBase64RawDataString, out string errorMsg, CarmaHashAlgorithm hashAlgorithm = null);
    }

    /// <summary>
    /// InterfaceIsIDispatch exposes this interface to COM as dispatch-only, so late-bound clients
    /// reach it through IDispatch.
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ICryptoEventHandler
    {
        /// <summary>
        /// DispId 0 makes OnNeedCert the default member, reached by dispatch ID zero.
        /// </summary>
        [DispId(0)]
        void OnNeedCert(object eventArgs);
    }
}
