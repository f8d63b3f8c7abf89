/*
 * Defines the integer codes the client shares: operation modes, plus message status, transmission
 * and wait kinds. The file holds only enums, so no state or call order is involved.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.Net.Http;
using Microsoft.Win32;
using Newtonsoft.Json;
using Briraria.Carma.Cryptography.Client.CarmaRequest;

using Oid = System.ValueTuple<string, string>;

namespace Briraria.Carma.Cryptography.Client
{
    /// <summary>
    /// Each mode has an explicit number, and numbers such as 36, 47 to 49, 61, 62 and 69 have no
    /// member. Casting one of those integers to caMode gives an unnamed value, and a new member
    /// needs an unused number.
    /// </summary>
    public enum caMode : int
    {
        mode_encrypt = 12,
        mode_sign = 14,
        mode_verify = 15,
        mode_setcert = 21,
        mode_getcertinfo = 22,
        mode_translatecrl = 23,
        mode_testconn = 24,
        mode_iskeyvalid = 25,
        mode_encryptmulty = 26,
        mode_sign2 = 27,
        mode_cosign = 28,
        mode_getsigninfo = 29,
        mode_showsign = 30,
        mode_streamencode = 31,
        mode_streammultyenc = 32,
        mode_streamdecode = 33,
        mode_getcertinfo2 = 34,
        mode_getcert = 35,
        mode_enumstore = 37,
        mode_enumcert = 38,
        mode_showcert = 39,
        mode_translatecrl2 = 40,
        mode_getreciplist = 41,
        mode_initcrysvc = 42,
        mode_stopcrysvc = 43,
        mode_getsigntype = 44,
        mode_setcert2 = 45,
        mode_setcertpk = 46,
        mode_CreateHash = 50,
        mode_SignRaw = 51,
        mode_VerifyRaw = 52,
        mode_streamsign = 53,
        mode_streamverify = 54,
        mode_streamsigninfo = 55,
        mode_signhash = 56,
        mode_getsigninfo2 = 57,
        mode_SignHashRaw = 58,
        mode_streamshowsign = 59,
        mode_import = 60,
        mode_unpack = 61,
        mode_recive_file = 62,
        mode_streamhash = 63,
        mode_streamcosign = 64,
        mode_parsecert = 65,
        mode_parsecrl = 66,
        mode_convertsigntype = 67,
        mode_streamconvertsigntype = 68,
        mode_getcertinfo2multy = 70,
        mode_verifyCertSignature = 71,
        mode_verifyCRLSignature = 72,
        mode_deleteCertFromTempStore = 73,
        mode_getAsn1Structure = 74,
        mode_checkEncapTSP = 75,
        mode_getSignCmsInfo = 76,
        mode_getEncCmsInfo = 77,
        mode_showsignMulty = 78,
        mode_streamshowsignMulty = 79,
        mode_parseCertDefaultDnFormat = 80,
        mode_parseAttrCert = 81,
        mode_getAttrCertInfo = 82
    }

    /// <summary>
    /// The values are 0, 1, 2 and 4 with no 3; without a Flags attribute, any other integer prints
    /// as a number rather than a name.
    /// </summary>
    public enum MsgStatus : int
    {
        Ok = 0,
        Ready = 1,
        Fail = 2,
        Response = 4
    }

    /// <summary>
    /// A default-initialized value is Chunk, because Chunk is 0.
    /// </summary>
    public enum MsgTransmission : int
    {
        Chunk = 0,
        End = 1
    }

    /// <summary>
    /// A default-initialized value is NoWait, because NoWait is 0.
    /// </summary>
    public enum MsgType : int
    {
        NoWait = 0,
        WaitResult = 1
    }

}
