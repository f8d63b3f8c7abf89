// This file is part of the replacement of the Carma service for Security: the envelope, hash, raw
// signature, CRL, attribute certificate, unpack and receive-file modes.
using System.Collections.Concurrent;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using X509IssuerSerial = System.Security.Cryptography.Xml.X509IssuerSerial;

namespace CarmaService
{
    public partial class Dispatcher
    {
        // Result codes the client knows (CarmaServiceException).
        const int E_FILE = 0x3EE5, E_VERIFY = 0x3EED, E_BADCERT = 0x3EFB;
        const string OidEnveloped = "1.2.840.113549.1.7.3", OidSigned = "1.2.840.113549.1.7.2";

        /// <summary>Attribute certificates that parseAttrCert received, by their id.</summary>
        readonly ConcurrentDictionary<string, X509V2AttributeCertificate> attrCerts = new();

        partial void RegisterCryptoModes(Dictionary<int, ModeHandler> h)
        {
            h[31] = StreamEncode;
            h[33] = StreamDecode;
            h[41] = RecipList;
            h[77] = EncCmsInfo;
            h[63] = StreamHash;
            h[51] = SignRaw;
            h[58] = SignHashRaw;
            h[52] = VerifyRaw;
            h[71] = VerifyCertSignature;
            h[72] = VerifyCrlSignature;
            h[66] = ParseCrl;
            h[81] = ParseAttrCert;
            h[82] = GetAttrCertInfo;
            h[61] = Unpack;
        }

        static string Str(ModeRequest r, string key) => r.Json?[key]?.Type == JTokenType.String ? (string)r.Json[key] : r.Json?[key]?.ToString();

        static ModeReply Bytes(byte[] data) => new ModeReply { Data = data };

        static ModeReply Reply(string key, JToken value) => new ModeReply { Json = new JObject { [key] = value } };

        // ---------------------------------------------------------------- envelopes

        internal ModeReply StreamEncode(ModeRequest r)
        {
            var ids = (Str(r, "recipientCertId") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            if (r.Json["recipientCertIdArrays"] is JArray arr)
                ids.AddRange(arr.Select(t => (string)t));
            if (ids.Count == 0)
                throw new ServiceFault(E_FILE, "no recipient certificate given");
            var recipients = new CmsRecipientCollection();
            foreach (var id in ids)
                recipients.Add(new CmsRecipient(SubjectIdentifierType.IssuerAndSerialNumber, Stores.Get(id)));
            var env = new EnvelopedCms(new ContentInfo(r.Data));
            env.Encrypt(recipients);
            return Bytes(env.Encode());
        }

        internal ModeReply StreamDecode(ModeRequest r)
        {
            var env = new EnvelopedCms();
            env.Decode(r.Data);
            Decrypt(env, Str(r, "recipientCertId"), Stores.All);
            return Bytes(env.ContentInfo.Content);
        }

        /// <summary>Decrypts with the named certificate, or else with any candidate holding a recipient's key.</summary>
        void Decrypt(EnvelopedCms env, string certId, IEnumerable<X509Certificate2> candidates)
        {
            var certs = string.IsNullOrEmpty(certId) ? candidates.Where(c => c.HasPrivateKey).ToList() : new List<X509Certificate2> { Stores.Get(certId) };
            foreach (var ri in env.RecipientInfos)
                foreach (var cert in certs.Where(c => c.HasPrivateKey && Matches(c, ri.RecipientIdentifier)))
                {
                    env.Decrypt(ri, new X509Certificate2Collection(cert));
                    return;
                }
            throw new ServiceFault(E_FILE, string.IsNullOrEmpty(certId)
                ? "no certificate with a private key matches a recipient of the message"
                : "certificate " + certId + " is not a recipient of the message or has no private key");
        }

        static bool Matches(X509Certificate2 cert, SubjectIdentifier id)
        {
            if (id.Value is X509IssuerSerial s)
                return cert.IssuerName.Name == s.IssuerName && cert.SerialNumber.Equals(s.SerialNumber, StringComparison.OrdinalIgnoreCase);
            if (id.Value is string ski)
                return cert.Extensions.OfType<X509SubjectKeyIdentifierExtension>().Any(e => string.Equals(e.SubjectKeyIdentifier, ski, StringComparison.OrdinalIgnoreCase));
            return false;
        }

        /// <summary>The id of a recipient: the CertId of a store certificate, else "issuer|serial" or the key id.</summary>
        string RecipientId(SubjectIdentifier id)
        {
            var cert = Stores.All.FirstOrDefault(c => Matches(c, id));
            if (cert != null)
                return CertStores.IdOf(cert);
            return id.Value is X509IssuerSerial s ? s.IssuerName + "|" + s.SerialNumber : id.Value?.ToString() ?? "";
        }

        internal ModeReply RecipList(ModeRequest r)
        {
            var env = new EnvelopedCms();
            env.Decode(r.Data);
            return Reply("certificates", new JArray(env.RecipientInfos.Cast<RecipientInfo>().Select(ri => RecipientId(ri.RecipientIdentifier))));
        }

        internal ModeReply EncCmsInfo(ModeRequest r)
        {
            var env = new EnvelopedCms();
            env.Decode(r.Data);
            var certs = env.RecipientInfos.Cast<RecipientInfo>()
                .Select(ri => Stores.All.FirstOrDefault(c => Matches(c, ri.RecipientIdentifier)))
                .Where(c => c != null).Concat(env.Certificates.Cast<X509Certificate2>())
                .GroupBy(CertStores.IdOf).Select(g => g.First());
            return Reply("CMSInfo", new JObject
            {
                ["ContentType"] = env.ContentInfo.ContentType.Value,
                ["Certs"] = new JArray(certs.Select(c => CertJson.CertInfo(c, Stores)))
            });
        }

        // ---------------------------------------------------------------- hashes

        /// <summary>The hash OID that goes with a signature algorithm OID (RSA, ECDSA, GOST), or null.</summary>
        static string HashOfSignatureAlg(string sigOid) => sigOid switch
        {
            "1.2.840.113549.1.1.4" => "1.2.840.113549.2.5",
            "1.2.840.113549.1.1.5" or "1.2.840.10045.4.1" or "1.3.14.3.2.29" => "1.3.14.3.2.26",
            "1.2.840.113549.1.1.11" or "1.2.840.10045.4.3.2" or "1.2.840.113549.1.1.10" => "2.16.840.1.101.3.4.2.1",
            "1.2.840.113549.1.1.12" or "1.2.840.10045.4.3.3" => "2.16.840.1.101.3.4.2.2",
            "1.2.840.113549.1.1.13" or "1.2.840.10045.4.3.4" => "2.16.840.1.101.3.4.2.3",
            "1.2.643.2.2.3" => "1.2.643.2.2.9",
            "1.2.643.7.1.1.3.2" => "1.2.643.7.1.1.2.2",
            "1.2.643.7.1.1.3.3" => "1.2.643.7.1.1.2.3",
            _ => null
        };

        /// <summary>A hash OID for an OID or a name such as "SHA256"; unknown ones are kept as given.</summary>
        static string HashOid(string alg)
        {
            if (string.IsNullOrEmpty(alg) || char.IsDigit(alg[0]))
                return alg;
            try { return Oid.FromFriendlyName(alg, OidGroup.HashAlgorithm).Value; }
            catch (CryptographicException) { return alg; }
        }

        static HashAlgorithmName NetHash(string oid) => HashOid(oid) switch
        {
            "1.3.14.3.2.26" => HashAlgorithmName.SHA1,
            "2.16.840.1.101.3.4.2.1" => HashAlgorithmName.SHA256,
            "2.16.840.1.101.3.4.2.2" => HashAlgorithmName.SHA384,
            "2.16.840.1.101.3.4.2.3" => HashAlgorithmName.SHA512,
            "1.2.840.113549.2.5" => HashAlgorithmName.MD5,
            _ => throw new ServiceFault(E_FILE, "unsupported hash algorithm " + oid)
        };

        static byte[] Digest(string oid, byte[] data)
        {
            IDigest d = HashOid(oid) switch
            {
                "1.2.643.2.2.9" => new Gost3411Digest(),
                "1.2.643.7.1.1.2.2" => new Gost3411_2012_256Digest(),
                "1.2.643.7.1.1.2.3" => new Gost3411_2012_512Digest(),
                _ => null
            };
            if (d == null)
                return CryptographicOperations.HashData(NetHash(oid), data);
            var result = new byte[d.GetDigestSize()];
            d.BlockUpdate(data, 0, data.Length);
            d.DoFinal(result, 0);
            return result;
        }

        internal ModeReply StreamHash(ModeRequest r)
        {
            var alg = Str(r, "hashAlg");
            if (string.IsNullOrEmpty(alg))
            {
                var certId = Str(r, "senderCertId");
                if (string.IsNullOrEmpty(certId))
                    throw new ServiceFault(E_FILE, "neither hashAlg nor senderCertId is given");
                var cert = Stores.Get(certId);
                alg = HashOfSignatureAlg(cert.SignatureAlgorithm.Value)
                    ?? throw new ServiceFault(E_FILE, "no hash algorithm known for signature algorithm " + cert.SignatureAlgorithm.Value);
            }
            return Bytes(Digest(alg, r.Data));
        }

        // ---------------------------------------------------------------- raw signatures

        static byte[] SignHashWith(X509Certificate2 cert, byte[] hash, HashAlgorithmName alg)
        {
            using var rsa = cert.GetRSAPrivateKey();
            if (rsa != null)
                return rsa.SignHash(hash, alg, RSASignaturePadding.Pkcs1);
            using var ec = cert.GetECDsaPrivateKey();
            if (ec != null)
                return ec.SignHash(hash);
            throw new ServiceFault(E_FILE, "certificate " + CertStores.IdOf(cert) + " has no usable private key");
        }

        static bool VerifyHashWith(X509Certificate2 cert, byte[] hash, byte[] signature, HashAlgorithmName alg)
        {
            using var rsa = cert.GetRSAPublicKey();
            if (rsa != null)
                return rsa.VerifyHash(hash, signature, alg, RSASignaturePadding.Pkcs1);
            using var ec = cert.GetECDsaPublicKey();
            if (ec != null)
                return ec.VerifyHash(hash, signature);
            throw new ServiceFault(E_FILE, "unsupported public key algorithm " + cert.PublicKey.Oid.Value);
        }

        /// <summary>The request's hashAlg, else SHA-256.</summary>
        static HashAlgorithmName RawHash(ModeRequest r)
        {
            var alg = Str(r, "hashAlg");
            return string.IsNullOrEmpty(alg) ? HashAlgorithmName.SHA256 : NetHash(alg);
        }

        internal ModeReply SignRaw(ModeRequest r)
        {
            var cert = Stores.Get(Str(r, "senderCertId"));
            var alg = RawHash(r);
            return Bytes(SignHashWith(cert, CryptographicOperations.HashData(alg, r.Data), alg));
        }

        /// <summary>The data is a bare hash (its algorithm told by its length) or a DER DigestInfo.</summary>
        internal ModeReply SignHashRaw(ModeRequest r)
        {
            var cert = Stores.Get(Str(r, "senderCertId"));
            var hash = r.Data;
            HashAlgorithmName alg;
            try
            {
                var seq = new AsnReader(hash, AsnEncodingRules.DER).ReadSequence();
                var algSeq = seq.ReadSequence();
                alg = NetHash(algSeq.ReadObjectIdentifier());
                hash = seq.ReadOctetString();
            }
            catch (Exception e) when (e is AsnContentException || e is ServiceFault)
            {
                alg = hash.Length switch
                {
                    16 => HashAlgorithmName.MD5,
                    20 => HashAlgorithmName.SHA1,
                    48 => HashAlgorithmName.SHA384,
                    64 => HashAlgorithmName.SHA512,
                    _ => HashAlgorithmName.SHA256
                };
            }
            return Bytes(SignHashWith(cert, hash, alg));
        }

        /// <summary>The VerifyResult object (0 = no error); the certificate part is the chain status of cert.</summary>
        JObject VerifyResult(bool signatureOk, X509Certificate2 cert, string what)
        {
            var flags = Stores.Validity(cert);
            return new JObject
            {
                ["SignatureVerifyResult"] = signatureOk ? 0 : E_VERIFY,
                ["SignatureVerifyResultString"] = signatureOk ? "Valid" : "Invalid: the " + what + " does not match the key of " + CertStores.IdOf(cert),
                ["CertificateVerifyResult"] = flags == X509ChainStatusFlags.NoError ? 0 : E_BADCERT,
                ["CertificateVerifyResultString"] = flags == X509ChainStatusFlags.NoError ? "Valid" : "INVALID " + flags
            };
        }

        internal ModeReply VerifyRaw(ModeRequest r)
        {
            var cert = Stores.Get(Str(r, "senderCertId"));
            var signature = Convert.FromBase64String(Str(r, "sendSignData") ?? "");
            var alg = RawHash(r);
            bool ok;
            try { ok = VerifyHashWith(cert, CryptographicOperations.HashData(alg, r.Data), signature, alg); }
            catch (CryptographicException) { ok = false; }
            return Reply("verifyResult", VerifyResult(ok, cert, "signature"));
        }

        static AsymmetricKeyParameter BcKey(X509Certificate2 cert) => new X509CertificateParser().ReadCertificate(cert.RawData).GetPublicKey();

        static bool BcVerify(Action<AsymmetricKeyParameter> verify, X509Certificate2 issuer)
        {
            try { verify(BcKey(issuer)); return true; }
            catch (Exception) { return false; }
        }

        internal ModeReply VerifyCertSignature(ModeRequest r)
        {
            var issuer = Stores.Get(Str(r, "senderCertId"));
            var cert = new X509CertificateParser().ReadCertificate(r.Data)
                ?? throw new ServiceFault(E_FILE, "the data is not a certificate");
            return Reply("verifyResult", VerifyResult(BcVerify(cert.Verify, issuer), issuer, "certificate's signature"));
        }

        internal ModeReply VerifyCrlSignature(ModeRequest r)
        {
            var issuer = Stores.Get(Str(r, "senderCertId"));
            var crl = ReadCrl(r.Data);
            return Reply("verifyResult", VerifyResult(BcVerify(crl.Verify, issuer), issuer, "CRL's signature"));
        }

        // ---------------------------------------------------------------- names and extensions

        static X500DistinguishedName NetName(X509Name name) => name == null ? null : new X500DistinguishedName(name.GetEncoded());

        /// <summary>key: the common name (as CertInfo's Issuer), OIDkey: "2.5.4.3=..." form, X500Namekey: the full name.</summary>
        static void AddNameKeys(JObject o, string key, X509Name name)
        {
            var dn = NetName(name);
            o[key] = dn == null ? "" : dn.EnumerateRelativeDistinguishedNames()
                .FirstOrDefault(r => !r.HasMultipleElements && r.GetSingleElementType().Value == "2.5.4.3")?.GetSingleElementValue() ?? dn.Name;
            o[key.Replace("Issuer", "OIDIssuer")] = name == null ? "" : name.ToString(true, new Dictionary<DerObjectIdentifier, string>());
            o[key.Replace("Issuer", "X500NameIssuer")] = dn?.Name ?? "";
        }

        static JArray BcExtensions(IX509Extension x)
        {
            var exts = new X509ExtensionCollection();
            foreach (var (oids, critical) in new[] { (x.GetCriticalExtensionOids(), true), (x.GetNonCriticalExtensionOids(), false) })
                foreach (var oid in oids ?? new HashSet<string>())
                    exts.Add(new System.Security.Cryptography.X509Certificates.X509Extension(oid, x.GetExtensionValue(new DerObjectIdentifier(oid)).GetOctets(), critical));
            return CertJson.Extensions(exts);
        }

        static void AddDates(JObject o, DateTime from, DateTime? to)
        {
            o["ValidFrom"] = from.ToLocalTime().ToString("yyyy-MM-ddTHH:mm:ss");
            o["ValidFromUTC"] = from.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
            if (to != null)
            {
                o["ValidTo"] = to.Value.ToLocalTime().ToString("yyyy-MM-ddTHH:mm:ss");
                o["ValidToUTC"] = to.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
            }
        }

        static string Hex(byte[] b) => Convert.ToHexString(b);

        // ---------------------------------------------------------------- CRL

        static X509Crl ReadCrl(byte[] data)
        {
            try { return new X509CrlParser().ReadCrl(data) ?? throw new ServiceFault(E_FILE, "the data is not a CRL"); }
            catch (Exception e) when (e is not ServiceFault) { throw new ServiceFault(E_FILE, "the data is not a CRL: " + e.Message); }
        }

        internal ModeReply ParseCrl(ModeRequest r)
        {
            var crl = ReadCrl(r.Data);
            var aki = crl.GetExtensionValue(X509Extensions.AuthorityKeyIdentifier);
            var number = crl.GetExtensionValue(X509Extensions.CrlNumber);
            var info = new JObject
            {
                ["AuthorityKeyId"] = aki == null ? "" : Hex(AuthorityKeyIdentifier.GetInstance(X509ExtensionUtilities.FromExtensionValue(aki)).KeyIdentifier?.GetOctets() ?? Array.Empty<byte>()),
                ["Number"] = number == null ? 0 : DerInteger.GetInstance(X509ExtensionUtilities.FromExtensionValue(number)).Value.IntValue,
                ["RawData"] = Convert.ToBase64String(crl.GetEncoded()),
                ["RevokedCerts"] = new JArray((crl.GetRevokedCertificates() ?? new HashSet<X509CrlEntry>()).Select(e => Hex(e.SerialNumber.ToByteArray()))),
                ["Extensions"] = BcExtensions(crl)
            };
            AddNameKeys(info, "Issuer", crl.IssuerDN);
            AddDates(info, crl.ThisUpdate, crl.NextUpdate);
            return Reply("crlInfo", info);
        }

        // ---------------------------------------------------------------- attribute certificates

        static string AttrId(X509V2AttributeCertificate ac) => Hex(SHA1.HashData(ac.GetEncoded()));

        static X509V2AttributeCertificate ReadAttrCert(byte[] data)
        {
            try { return new X509V2AttributeCertificate(data); }
            catch (Exception e) { throw new ServiceFault(E_FILE, "the data is not an attribute certificate: " + e.Message); }
        }

        JObject AttrCertJson(X509V2AttributeCertificate ac)
        {
            var issuerName = ac.Issuer.GetPrincipals().FirstOrDefault();
            var issuer = issuerName == null ? null : Stores.All.FirstOrDefault(c => c.SubjectName.RawData.SequenceEqual(issuerName.GetEncoded()));
            var flags = ac.IsValidNow ? X509ChainStatusFlags.NoError : X509ChainStatusFlags.NotTimeValid;
            if (issuer == null)
                flags |= X509ChainStatusFlags.PartialChain;
            else if (!BcVerify(ac.Verify, issuer))
                flags |= X509ChainStatusFlags.NotSignatureValid;
            var holderIssuer = ac.Holder.GetIssuer()?.FirstOrDefault() ?? ac.Holder.GetEntityNames()?.FirstOrDefault();
            var attributes = new JArray();
            var attrTags = new JObject();
            foreach (var a in ac.GetAttributes())
            {
                var values = a.GetValues();
                var text = string.Join(", ", values.Select(v => v is IAsn1String s ? s.GetString()
                    : string.Join(" ", Org.BouncyCastle.Asn1.Utilities.Asn1Dump.DumpAsString(v).Split((char[])null, StringSplitOptions.RemoveEmptyEntries))));
                var oidName = new Oid(a.Oid).FriendlyName ?? "";
                attributes.Add(new JObject
                {
                    ["OidValue"] = a.Oid,
                    ["OidFriendlyName"] = oidName,
                    ["RawData"] = Convert.ToBase64String(new DerSet(values).GetEncoded()),
                    ["FormattedData"] = text
                });
                attrTags[oidName.Length > 0 ? oidName : a.Oid] = text;
            }
            var hashOid = HashOfSignatureAlg(ac.SignatureAlgorithm.Algorithm.Id);
            var o = new JObject
            {
                ["Version"] = ac.Version,
                ["Id"] = AttrId(ac),
                ["HolderSerial"] = ac.Holder.SerialNumber == null ? "" : Hex(ac.Holder.SerialNumber.ToByteArray()),
                ["Validity"] = (int)flags,
                ["ValidityNumber"] = (int)flags,
                ["Serial"] = Hex(ac.SerialNumber.ToByteArray()),
                ["SignatureAlg"] = ac.SignatureAlgorithm.Algorithm.Id,
                ["IssuerUniqueId"] = issuer == null ? "" : CertStores.IdOf(issuer),
                ["RawData"] = Convert.ToBase64String(ac.GetEncoded()),
                ["Attributes"] = attributes,
                ["Extensions"] = BcExtensions(ac),
                ["IssuerTags"] = issuerName == null ? "" : CertJson.Tags(NetName(issuerName)),
                ["HolderIssuerTags"] = holderIssuer == null ? "" : CertJson.Tags(NetName(holderIssuer)),
                ["AttributesTags"] = attrTags
            };
            if (hashOid != null)
                o["HashAlg"] = hashOid;
            AddNameKeys(o, "Issuer", issuerName);
            AddNameKeys(o, "HolderIssuer", holderIssuer);
            AddDates(o, ac.NotBefore, ac.NotAfter);
            return o;
        }

        internal ModeReply ParseAttrCert(ModeRequest r)
        {
            var ac = ReadAttrCert(r.Data);
            attrCerts[AttrId(ac)] = ac;
            return Reply("attrCertInfo", AttrCertJson(ac));
        }

        /// <summary>By `cert` (the attribute certificate, Base64), or by `senderCertId`: the id of an attribute
        /// certificate that parseAttrCert received, or the id of a store certificate that one of them holds.</summary>
        internal ModeReply GetAttrCertInfo(ModeRequest r)
        {
            var raw = Str(r, "cert");
            X509V2AttributeCertificate ac;
            if (!string.IsNullOrEmpty(raw))
            {
                ac = ReadAttrCert(Convert.FromBase64String(raw));
                attrCerts[AttrId(ac)] = ac;
            }
            else
            {
                var id = Str(r, "senderCertId") ?? "";
                if (!attrCerts.TryGetValue(id.ToUpperInvariant(), out ac))
                {
                    var holder = Stores.TryGet(id);
                    var bcHolder = holder == null ? null : new X509CertificateParser().ReadCertificate(holder.RawData);
                    ac = bcHolder == null ? null : attrCerts.Values.FirstOrDefault(a => a.Holder.Match(bcHolder));
                }
                if (ac == null)
                    throw new ServiceFault(ServiceFault.NeedCert, "attribute certificate " + id + " is unknown", id);
            }
            return Reply("attrCertInfo", AttrCertJson(ac));
        }

        // ---------------------------------------------------------------- unpack

        /// <summary>storeAddress "Location|Name[|timeout]": the certificates of that store (tried first), or all for an empty name.</summary>
        IEnumerable<X509Certificate2> StoreOf(string address)
        {
            var parts = (address ?? "").Split('|');
            return parts.Length > 1 && parts[1].Length > 0 ? Stores.InStore(parts[0], parts[1]) : Stores.All;
        }

        /// <summary>Decrypts enveloped layers and unwraps signed layers of a Base64 message.</summary>
        internal ModeReply Unpack(ModeRequest r)
        {
            var input = Convert.FromBase64String(Str(r, "data") ?? "");
            var candidates = StoreOf(Str(r, "storeAddress")).Concat(Stores.All).ToList();
            bool checkValidity = r.Json["checkValidity"]?.Type == JTokenType.Boolean && (bool)r.Json["checkValidity"];
            var content = input;
            X509Certificate2 signer = null;
            var info = new List<string>();
            for (int depth = 0; depth < 8; depth++)
            {
                string type;
                try { type = ContentInfo.GetContentType(content).Value; }
                catch (CryptographicException) { break; }
                if (type == OidEnveloped)
                {
                    var env = new EnvelopedCms();
                    env.Decode(content);
                    Decrypt(env, null, candidates);
                    content = env.ContentInfo.Content;
                    info.Add("Decrypted for " + env.RecipientInfos.Count + " recipient(s)");
                }
                else if (type == OidSigned)
                {
                    var signed = new SignedCms();
                    signed.Decode(content);
                    var extra = new X509Certificate2Collection(Stores.All.ToArray());
                    foreach (var si in signed.SignerInfos)
                    {
                        signer ??= si.Certificate ?? Stores.All.FirstOrDefault(c => Matches(c, si.SignerIdentifier));
                        try
                        {
                            si.CheckSignature(extra, true);
                            var cert = si.Certificate ?? signer;
                            var flags = checkValidity && cert != null ? Stores.Validity(cert) : X509ChainStatusFlags.NoError;
                            info.Add("Signature valid: " + cert?.Subject + (flags == X509ChainStatusFlags.NoError ? "" : "; certificate INVALID " + flags));
                        }
                        catch (CryptographicException e)
                        {
                            info.Add("Signature invalid: " + e.Message);
                        }
                    }
                    content = signed.ContentInfo.Content;
                }
                else
                    break;
            }
            if (info.Count == 0)
                throw new ServiceFault(E_FILE, "the data is neither an enveloped nor a signed message");
            return new ModeReply
            {
                Json = new JObject
                {
                    ["in"] = Convert.ToBase64String(input),
                    ["out"] = Convert.ToBase64String(content),
                    ["certBlobBase64"] = signer == null ? "" : Convert.ToBase64String(signer.RawData),
                    ["info"] = string.Join("\r\n", info)
                }
            };
        }

        // ---------------------------------------------------------------- receive file

        /// <summary>The bytes of the part named "file" of a multipart/form-data body (the HTTP handler routes
        /// a multipart POST here and answers with these bytes).</summary>
        public static byte[] ReceiveFile(string contentType, byte[] body)
        {
            var b = (contentType ?? "").Split(';').Select(p => p.Trim())
                .FirstOrDefault(p => p.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase))?.Substring(9).Trim('"')
                ?? throw new ServiceFault(E_FILE, "multipart body without boundary");
            var delimiter = Encoding.ASCII.GetBytes("--" + b);
            var next = Encoding.ASCII.GetBytes("\r\n--" + b);
            var span = body.AsSpan();
            int pos = span.IndexOf(delimiter);
            while (pos >= 0)
            {
                pos += delimiter.Length;
                if (span.Length >= pos + 2 && span[pos] == '-' && span[pos + 1] == '-')
                    break;
                int headersEnd = span[pos..].IndexOf("\r\n\r\n"u8);
                if (headersEnd < 0)
                    break;
                var headers = Encoding.UTF8.GetString(span.Slice(pos, headersEnd));
                int start = pos + headersEnd + 4, len = span[start..].IndexOf(next);
                if (len < 0)
                    break;
                var disposition = headers.Split("\r\n").FirstOrDefault(l => l.StartsWith("Content-Disposition:", StringComparison.OrdinalIgnoreCase)) ?? "";
                if (disposition.Split(';').Select(p => p.Trim()).Any(p => p == "name=file" || p == "name=\"file\""))
                    return span.Slice(start, len).ToArray();
                pos = start + len + 2;
            }
            throw new ServiceFault(E_FILE, "the multipart body has no part named file");
        }
    }
}
