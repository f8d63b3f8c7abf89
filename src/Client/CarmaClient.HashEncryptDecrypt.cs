/*
 * Sends caller data to the remote service for hashing, encryption, decryption and raw signing.
 * Each operation builds a dynamic request for one caMode with GetRequestObjStream or
 * GetRequestObj, sets certificate ids and options on it, then passes the request and data to a
 * base-class transfer method. That method returns bytes or a stream. Byte-array and file overloads
 * wrap their input in a MemoryStream or FileStream and delegate to the stream versions.
 * Byte-returning variants drain the result stream with DataStreamHelper.ReadAllBytes.
 */
using System;
using System.IO;
using System.Dynamic;
using System.Threading;
using System.Net.Sockets;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Net.Security;

namespace Briraria.Carma.Cryptography.Client
{
    using Helpers;

    public partial class CarmaClient : CarmaClientBase
    {

        public byte[] Hash(Stream data, string certId, string hashAlg = null)
        {
            dynamic request = GetRequestObjStream(caMode.mode_streamhash);
            // senderCertId is sent only when hashAlg is empty, so an explicit algorithm replaces
            // the certificate. For example, Hash(s, "c1", "x") sends only hashAlg, while Hash(s,
            // "c1") sends only senderCertId.
            if (!String.IsNullOrEmpty(certId) && String.IsNullOrEmpty(hashAlg))
                request.senderCertId = certId;
            if (!String.IsNullOrEmpty(hashAlg))
                request.hashAlg = hashAlg;

            // This one-byte array is passed by ref, and the method returns whatever
            // RequestJsonBinStreamOutputData leaves in it.
            byte[] result = new byte[1];
            this.RequestJsonBinStreamOutputData(request, data, ref result);

            return result;
        }

        public byte[] Hash(Byte[] data, string certId, string hashAlg = null)
        {
            // The MemoryStream can be disposed as soon as Hash returns, because the result is a
            // separate byte array.
            using (MemoryStream stream = new MemoryStream(data))
                return this.Hash(stream, certId, hashAlg);
        }



        public byte[] Encrypt(Stream data, string senderCertId, string[] recipientsCertIds)
        {
            return DataStreamHelper.ReadAllBytes(this.EncryptStream(data, senderCertId, recipientsCertIds));
        }
        public byte[] Encrypt(string dataFilename, string senderCertId, string[] recipientsCertIds)
        {
            using (FileStream stream = new FileStream(dataFilename, FileMode.Open, FileAccess.Read))
                return DataStreamHelper.ReadAllBytes(this.EncryptStream(stream, senderCertId, recipientsCertIds));
        }
        public Stream EncryptStream(string dataFilename, string senderCertId, string[] recipientsCertIds)
        {
            // The whole file is sent and the reply read into memory before the file is closed.
            using (FileStream stream = new FileStream(dataFilename, FileMode.Open, FileAccess.Read))
                return this.EncryptStream(stream, senderCertId, recipientsCertIds);
        }
        public Stream EncryptStream(Stream data, string senderCertId, string[] recipientsCertIds)
        {
            dynamic request = this.GetRequestObjStream(caMode.mode_streamencode);
            request.senderCertId = senderCertId;
            // Recipients travel as one semicolon-separated field, so {"a","b"} becomes "a;b" and a
            // single id has no separator. A null array makes String.Join throw before any request
            // is sent.
            request.recipientCertId = String.Join(";", recipientsCertIds);

            Stream outStream = null;
            // The response arrives as a stream through the out parameter and is handed to the
            // caller, who reads the ciphertext from it.
            this.RequestJsonStreamOutputStream(request, data, out outStream);
            return outStream;
        }
        public async Task<Stream> EncryptStreamAsync(Stream data, string senderCertId, string[] recipientsCertIds, CancellationToken token = default(CancellationToken))
        {
            dynamic request = this.GetRequestObjStream(caMode.mode_streamencode);
            request.senderCertId = senderCertId;
            request.recipientCertId = String.Join(";", recipientsCertIds);

            CarmaResponseJsonModel response = await this.RequestJsonStreamOutputStreamAsync(request, data, token);
            // Only the stream is returned, and the reply object is dropped.
            return response.OutStream;
        }



        public byte[] Encrypt(Byte[] data, string senderCertId, string[] recipientsCertIds)
        {
            using (MemoryStream stream = new MemoryStream(data))
                return this.Encrypt(stream, senderCertId, recipientsCertIds);
        }


        public byte[] Decrypt(Stream data, string recipientCertId)
        {
            return DataStreamHelper.ReadAllBytes(this.DecryptStream(data, recipientCertId));
        }
        public byte[] Decrypt(string fileName, string recipientCertId)
        {
            // The using block closes the file only after Decrypt has copied the whole result into
            // a byte array.
            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                return this.Decrypt(stream, recipientCertId);
            }
        }

        public void DecryptFileSelf(string fileName, string recipientCertId)
        {
            // Decrypt has closed the file before it is overwritten with the plaintext, and the
            // entire plaintext is held in memory between the two calls.
            byte[] response = this.Decrypt(fileName, recipientCertId);
            File.WriteAllBytes(fileName, response);
        }



        public Stream DecryptStream(Stream data, string recipientCertId)
        {
            dynamic request = this.GetRequestObjStream(caMode.mode_streamdecode);
            // Decryption needs only the recipient's certificate, so no sender id is set.
            request.recipientCertId = recipientCertId;

            Stream outStream = null;
            this.RequestJsonStreamOutputStream(request, data, out outStream);
            return outStream;
        }

        public async Task<Stream> DecryptStreamAsync(Stream data, string recipientCertId, CancellationToken token = default(CancellationToken))
        {
            dynamic request = this.GetRequestObjStream(caMode.mode_streamdecode);
            request.recipientCertId = recipientCertId;

            CarmaResponseJsonModel response = await this.RequestJsonStreamOutputStreamAsync(request, data, token);
            return response.OutStream;
        }

        public byte[] Decrypt(Byte[] data, string recipientCertId)
        {
            using (MemoryStream stream = new MemoryStream(data))
                return this.Decrypt(stream, recipientCertId);
        }


        public byte[] SignRaw(byte[] data, string certId, string hashAlg = null)
        {
            // Unlike the stream modes, this request goes through GetRequestObj, and isAttached is
            // false, so the response is the signature alone, without the data.
            dynamic request = GetRequestObj(caMode.mode_SignRaw, false);
            request.isAttached = false;
            request.senderCertId = certId;
            if (!String.IsNullOrEmpty(hashAlg))
                request.hashAlg = hashAlg;

            byte[] response;
            // The whole array is sent in one request, and the signature comes back through the out
            // parameter.
            this.RequestJsonBinOutputData(request, data, out response);

            return response;
        }

        public byte[] SignHashRaw(byte[] hash, string certId)
        {
            // Same request shape as SignRaw, but the input is an already-computed hash and no
            // hashAlg can be given.
            dynamic request = GetRequestObj(caMode.mode_SignHashRaw, false);
            request.isAttached = false;
            request.senderCertId = certId;

            byte[] response;
            this.RequestJsonBinOutputData(request, hash, out response);

            return response;
        }
    }
}
