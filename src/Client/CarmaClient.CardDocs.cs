using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Threading;

namespace Briraria.Carma.Cryptography.Client
{
    public partial class CarmaClient : CarmaClientBase
    {
        #region CARdocs API

        /// <summary>
        /// Requests the Signing of a Document
        /// No-Attach only supported for plain binary, no tempering with Documentstream.
        /// Server does not support attaching to json-Documents
        /// </summary>
        /// <returns>Stream with Signed Document</returns>
        public async System.Threading.Tasks.Task<Stream> CardDocsStreamSign(CertInclude certInclude, bool isAttached, byte[] signature, string cert, string comment, string uri, Stream data,CancellationToken token)
        {
            dynamic reqObj = GetRequestObjStream(caMode.mode_streamsign);
            reqObj.certInclude = certInclude;
            reqObj.isAttached = isAttached;

            if (!isAttached && signature != null && signature.Length > 0)
                reqObj.sendSignData = Convert.ToBase64String(signature);

            reqObj.senderCertId = cert;

            //optional
            if (!String.IsNullOrEmpty(comment))
                reqObj.comment = comment;

            //required when not attaching, optional for automatic Box-Submit
            if (!String.IsNullOrEmpty(uri))
                reqObj.uri = uri;

            dynamic res = await RequestJsonStreamOutputStreamAsync(reqObj, data,token);
            return res.OutStream;
        }

        /// <summary>
        ///  Decrypt a CARdocs.net document on the basis of a CAdES stream
        /// </summary>
        public async System.Threading.Tasks.Task<Stream> CardDocsStreamDecrypt(string certId, byte[] attrCert, Stream data,CancellationToken token)
        {
            dynamic reqObj = GetRequestObjStream(caMode.mode_streamsign);

            reqObj.certInclude = CertInclude.FullChain;
            reqObj.isAttached = false;
            reqObj.senderCertId = certId;
            reqObj.attrCert = Convert.ToBase64String(attrCert);

            dynamic res = await RequestJsonStreamOutputStreamAsync(reqObj, data,token);
            return res.OutStream;
        }

        #endregion
    }
}
