// This file is part of the replacement of the Carma service for Security: the CMS signature modes
// (sign, sign a hash, co-sign, sign info, verify, signed data, show, CMS info, time-stamp, ASN.1).
// It uses Str, Bytes, Reply, Matches, Hex, E_*, VerifyResult, ReadAttrCert and AttrCertJson of CryptoModes.cs.
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CarmaService
{
    public partial class Dispatcher
    {
        const int E_NOVERIFY = 0x3F47;
        // Signed attributes of this service: comment and uri (UTF8String), attrCert (the attribute certificate).
        const string OidComment = "1.3.6.1.4.1.99999.1.1", OidUri = "1.3.6.1.4.1.99999.1.2", OidAttrCert = "1.3.6.1.4.1.99999.1.3";
        const string OidTimeStamp = "1.2.840.113549.1.9.16.2.14", OidSigningTime = "1.2.840.113549.1.9.5";
        const string OidData = "1.2.840.113549.1.7.1", OidSha256 = "2.16.840.1.101.3.4.2.1";
        const string DateFormat = "yyyy-MM-ddTHH:mm:ss";

        partial void RegisterCmsModes(Dictionary<int, ModeHandler> h)
        {
            h[53] = StreamSign;
            h[54] = r => Reply("verifyResult", Overall(SignatureOf(r)));
            h[55] = r => Reply("signInfo", SignInfos(SignatureOf(r)));
            h[56] = SignHash;
            h[59] = r => Show(SignatureOf(r));
            h[64] = StreamCoSign;
            h[68] = SignedContent;
            h[74] = r => Bytes(Encoding.Unicode.GetBytes(Asn1Tree(r.Data, 0, new JArray()).ToString(Formatting.None)));
            h[75] = CheckEncapTsp;
            h[76] = SignCmsInfo;
            h[79] = ShowSignMulty;
        }

        static bool Flag(ModeRequest r, string key) => r.Json[key]?.Type == JTokenType.Boolean ? (bool)r.Json[key] : bool.TryParse(Str(r, key), out var b) && b;

        static byte[] Base64Field(ModeRequest r, string key) => string.IsNullOrEmpty(Str(r, key)) ? null : Convert.FromBase64String(Str(r, key));

        /// <summary>A CMS signature; a detached one gets <paramref name="data"/> as its content.</summary>
        static SignedCms DecodeCms(byte[] signature, byte[] data)
        {
            try
            {
                var cms = IsDetached(signature) ? new SignedCms(new ContentInfo(data ?? Array.Empty<byte>()), true) : new SignedCms();
                cms.Decode(signature);
                return cms;
            }
            catch (Exception e) when (e is CryptographicException or AsnContentException)
            {
                throw new ServiceFault(E_FILE, "The data is not a CMS signature: " + e.Message);
            }
        }

        /// <summary>True when the SignedData has no eContent (SignedCms.Detached only echoes its constructor).</summary>
        static bool IsDetached(byte[] signature)
        {
            var contentInfo = new AsnReader(signature, AsnEncodingRules.BER).ReadSequence();
            contentInfo.ReadObjectIdentifier();
            var signedData = contentInfo.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0)).ReadSequence();
            signedData.ReadInteger();
            signedData.ReadSetOf();
            var encapContentInfo = signedData.ReadSequence();
            encapContentInfo.ReadObjectIdentifier();
            return !encapContentInfo.HasData;
        }

        /// <summary>The signature of a request: `sendSignData` with the data as content, else the data itself.</summary>
        static SignedCms SignatureOf(ModeRequest r) =>
            Base64Field(r, "sendSignData") is { } signature ? DecodeCms(signature, r.Data) : DecodeCms(r.Data, null);

        static IEnumerable<SignerInfo> Signers(SignerInfoCollection infos) => infos.Cast<SignerInfo>();

        /// <summary>The signer `senderCertId` with SHA-256, `certInclude` (0 none, 1 own certificate, 2 chain),
        /// the signing time and the comment, uri and attrCert attributes.</summary>
        CmsSigner SignerOf(ModeRequest r)
        {
            var cert = Stores.Get(Str(r, "senderCertId"));
            if (!cert.HasPrivateKey)
                throw new ServiceFault(E_BADCERT, $"Certificate {CertStores.IdOf(cert)} has no private key.");
            int include = r.Json.Value<int?>("certInclude") ?? 2;
            var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, cert)
            {
                DigestAlgorithm = new Oid(OidSha256),
                IncludeOption = include == 0 ? X509IncludeOption.None : X509IncludeOption.EndCertOnly,
            };
            for (var c = cert; include == 2 && Stores.IssuerOf(c) is { } issuer && signer.Certificates.Count < 8; c = issuer)
                signer.Certificates.Add(issuer);
            signer.SignedAttributes.Add(new Pkcs9SigningTime(DateTime.UtcNow));
            if (!string.IsNullOrEmpty(Str(r, "comment")))
                signer.SignedAttributes.Add(Utf8Attribute(OidComment, Str(r, "comment")));
            if (!string.IsNullOrEmpty(Str(r, "uri")))
                signer.SignedAttributes.Add(Utf8Attribute(OidUri, Str(r, "uri")));
            if (Base64Field(r, "attrCert") is { } attrCert)
                signer.SignedAttributes.Add(new AsnEncodedData(OidAttrCert, ReadAttrCert(attrCert).GetEncoded()));
            // The signature image of the client's init string (GSIMAGE="file") goes in as the graph-sign attribute.
            var image = Regex.Match(Str(r, "extInitParams") ?? "", "GSIMAGE=\"([^\"]*)\"").Groups[1].Value;
            if (File.Exists(image))
            {
                var w = new AsnWriter(AsnEncodingRules.DER);
                w.WriteOctetString(File.ReadAllBytes(image));
                signer.SignedAttributes.Add(new AsnEncodedData(OidData, w.Encode()));
            }
            return signer;
        }

        static AsnEncodedData Utf8Attribute(string oid, string value)
        {
            var w = new AsnWriter(AsnEncodingRules.DER);
            w.WriteCharacterString(UniversalTagNumber.UTF8String, value);
            return new AsnEncodedData(oid, w.Encode());
        }

        static string Utf8Value(byte[] der) => AsnDecoder.ReadCharacterString(der, AsnEncodingRules.BER, UniversalTagNumber.UTF8String, out _);

        /// <summary>53: a new signature over the data (attached by `isAttached`), or one more signer on the detached
        /// signature `sendSignData`, or (`addSigner` with `isAttached`) on the attached signature that the data is.</summary>
        ModeReply StreamSign(ModeRequest r)
        {
            var signer = SignerOf(r);
            var cms = Base64Field(r, "sendSignData") is { } signature ? DecodeCms(signature, r.Data)
                : Flag(r, "addSigner") && Flag(r, "isAttached") ? DecodeCms(r.Data, null)
                : new SignedCms(new ContentInfo(r.Data), !Flag(r, "isAttached"));
            cms.ComputeSignature(signer, true);
            return Bytes(cms.Encode());
        }

        /// <summary>64: counter-signs signer `signerIndex` of the signature that the data is.</summary>
        ModeReply StreamCoSign(ModeRequest r)
        {
            var cms = DecodeCms(r.Data, null);
            int index = r.Json.Value<int?>("signerIndex") ?? 0;
            if (index < 0 || index >= cms.SignerInfos.Count)
                throw new ServiceFault(E_FILE, $"The signature has no signer {index}.");
            cms.SignerInfos[index].ComputeCounterSignature(SignerOf(r));
            return Bytes(cms.Encode());
        }

        /// <summary>56: a detached signature whose messageDigest is the hash that the data is (SHA-1/256/384/512 by length).</summary>
        ModeReply SignHash(ModeRequest r)
        {
            var signer = SignerOf(r);
            var (hashOid, hashName) = r.Data.Length switch
            {
                20 => ("1.3.14.3.2.26", HashAlgorithmName.SHA1),
                32 => (OidSha256, HashAlgorithmName.SHA256),
                48 => ("2.16.840.1.101.3.4.2.2", HashAlgorithmName.SHA384),
                64 => ("2.16.840.1.101.3.4.2.3", HashAlgorithmName.SHA512),
                _ => throw new ServiceFault(E_FILE, $"A hash of {r.Data.Length} bytes is not supported."),
            };
            using var key = signer.Certificate.GetRSAPrivateKey() ?? throw new ServiceFault(E_BADCERT, "Only RSA keys sign a hash.");
            var attributes = new AsnWriter(AsnEncodingRules.DER);
            attributes.PushSetOf();
            WriteAttribute(attributes, "1.2.840.113549.1.9.3", w => w.WriteObjectIdentifier(OidData));
            WriteAttribute(attributes, "1.2.840.113549.1.9.4", w => w.WriteOctetString(r.Data));
            foreach (var a in signer.SignedAttributes)
                WriteAttribute(attributes, a.Oid.Value, w => { foreach (var v in a.Values) w.WriteEncodedValue(v.RawData); });
            attributes.PopSetOf();
            byte[] signedAttributes = attributes.Encode();
            byte[] signature = key.SignData(signedAttributes, hashName, RSASignaturePadding.Pkcs1);
            signedAttributes[0] = 0xA0; // [0] IMPLICIT SET OF Attribute inside SignerInfo

            var certs = signer.IncludeOption == X509IncludeOption.None ? new List<X509Certificate2>()
                : signer.Certificates.Cast<X509Certificate2>().Prepend(signer.Certificate).ToList();
            var w = new AsnWriter(AsnEncodingRules.DER);
            w.PushSequence();
            w.WriteObjectIdentifier("1.2.840.113549.1.7.2");
            w.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true));
            w.PushSequence();
            w.WriteInteger(1);
            w.PushSetOf();
            WriteAlgorithm(w, hashOid, false);
            w.PopSetOf();
            w.PushSequence();
            w.WriteObjectIdentifier(OidData);
            w.PopSequence();
            if (certs.Count > 0)
            {
                w.PushSetOf(new Asn1Tag(TagClass.ContextSpecific, 0, true));
                certs.ForEach(c => w.WriteEncodedValue(c.RawData));
                w.PopSetOf(new Asn1Tag(TagClass.ContextSpecific, 0, true));
            }
            w.PushSetOf();
            w.PushSequence();
            w.WriteInteger(1);
            w.PushSequence();
            w.WriteEncodedValue(signer.Certificate.IssuerName.RawData);
            w.WriteInteger(signer.Certificate.SerialNumberBytes.Span);
            w.PopSequence();
            WriteAlgorithm(w, hashOid, false);
            w.WriteEncodedValue(signedAttributes);
            WriteAlgorithm(w, "1.2.840.113549.1.1.1", true);
            w.WriteOctetString(signature);
            w.PopSequence();
            w.PopSetOf();
            w.PopSequence();
            w.PopSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true));
            w.PopSequence();
            return Bytes(w.Encode());
        }

        static void WriteAttribute(AsnWriter w, string oid, Action<AsnWriter> values)
        {
            w.PushSequence();
            w.WriteObjectIdentifier(oid);
            w.PushSetOf();
            values(w);
            w.PopSetOf();
            w.PopSequence();
        }

        static void WriteAlgorithm(AsnWriter w, string oid, bool nullParameters)
        {
            w.PushSequence();
            w.WriteObjectIdentifier(oid);
            if (nullParameters)
                w.WriteNull();
            w.PopSequence();
        }

        /// <summary>The signer's certificate (the stores' copy when they hold it): from the signature, else from the stores.</summary>
        X509Certificate2 SignerCert(SignerInfo si, SignedCms cms) =>
            (si.Certificate ?? cms.Certificates.Cast<X509Certificate2>().Concat(Stores.All).FirstOrDefault(c => Matches(c, si.SignerIdentifier))) is { } cert
                ? Stores.TryGet(CertStores.IdOf(cert)) ?? cert : null;

        /// <summary>The VerifyResult object of one signer (0 = no error; 0x3F47 when its certificate is unknown).</summary>
        JObject SignerResult(SignerInfo si, X509Certificate2 cert)
        {
            if (cert == null)
                return new JObject
                {
                    ["SignatureVerifyResult"] = E_NOVERIFY,
                    ["SignatureVerifyResultString"] = "Not verified: the signer's certificate is unknown",
                    ["CertificateVerifyResult"] = E_NOVERIFY,
                    ["CertificateVerifyResultString"] = "Not verified",
                };
            try
            {
                si.CheckSignature(new X509Certificate2Collection(cert), true);
                return VerifyResult(true, cert, "signature");
            }
            catch (CryptographicException)
            {
                return VerifyResult(false, cert, "signature");
            }
        }

        /// <summary>54: the result of the first signer with a bad signature, else with a bad certificate, else the first.</summary>
        JObject Overall(SignedCms cms)
        {
            var results = Signers(cms.SignerInfos).Select(si => SignerResult(si, SignerCert(si, cms))).ToList();
            return results.FirstOrDefault(v => (int)v["SignatureVerifyResult"] != 0)
                ?? results.FirstOrDefault(v => (int)v["CertificateVerifyResult"] != 0)
                ?? results.FirstOrDefault()
                ?? SignerResult(null, null);
        }

        JArray SignInfos(SignedCms cms) => new JArray(Signers(cms.SignerInfos).Select(si => SignInfo(si, cms)));

        /// <summary>55: one SignInfo; SignId is the SHA-1 of the signature value, so it stays the same across calls.</summary>
        JObject SignInfo(SignerInfo si, SignedCms cms)
        {
            var cert = SignerCert(si, cms);
            var info = new JObject
            {
                ["SignId"] = Hex(SHA1.HashData(si.GetSignature())),
                ["SignAlg"] = si.SignatureAlgorithm.Value,
                ["HashAlg"] = si.DigestAlgorithm.Value,
                ["IsAttached"] = !cms.Detached,
                ["VerifyResultEx"] = SignerResult(si, cert),
                ["CoSigners"] = new JArray(Signers(si.CounterSignerInfos).Select(c => SignInfo(c, cms))),
                ["Extensions"] = new JArray(TimeStampExtensions(si)),
            };
            foreach (var a in si.SignedAttributes)
            {
                var value = a.Values[0].RawData;
                switch (a.Oid.Value)
                {
                    case OidComment: info["Comment"] = Utf8Value(value); break;
                    case OidUri: info["Uri"] = Utf8Value(value); break;
                    case OidAttrCert: info["AttrCert"] = AttrCertJson(ReadAttrCert(value)); break;
                    case OidData:
                        ((JArray)info["Extensions"]).Add(new JObject
                        {
                            ["ExtensionOID"] = OidData,
                            ["ExtensionName"] = "Graph sign",
                            ["ExtensionInterpretedString"] = "",
                            ["ExtensionInterpretedData"] = Convert.ToBase64String(AsnDecoder.ReadOctetString(value, AsnEncodingRules.BER, out _)),
                        });
                        break;
                    case OidSigningTime:
                        var time = new Pkcs9SigningTime(value).SigningTime.ToUniversalTime();
                        info["SignTime"] = time.ToLocalTime().ToString(DateFormat);
                        info["SignTimeUTC"] = time.ToString(DateFormat + "Z");
                        break;
                }
            }
            if (cert != null)
                info["SignCert"] = CertJson.CertInfo(cert, Stores);
            return info;
        }

        static IEnumerable<Rfc3161TimestampToken> TimeStamps(SignerInfo si) =>
            si.UnsignedAttributes.Cast<CryptographicAttributeObject>().Where(a => a.Oid.Value == OidTimeStamp)
                .SelectMany(a => a.Values.Cast<AsnEncodedData>())
                .Select(v => Rfc3161TimestampToken.TryDecode(v.RawData, out var token, out _) ? token : null)
                .Where(t => t != null);

        /// <summary>The time-stamp extension: Base64 of UTF-16 "key=value;" text of the token's fields.</summary>
        IEnumerable<JObject> TimeStampExtensions(SignerInfo si) => TimeStamps(si).Select(token =>
        {
            string text = string.Concat(TstInfo(token, TsaCert(token)).Properties().Select(p => $"{p.Name}={p.Value};"));
            return new JObject
            {
                ["ExtensionOID"] = OidTimeStamp,
                ["ExtensionName"] = "Signature time-stamp token",
                ["ExtensionInterpretedString"] = text,
                ["ExtensionInterpretedData"] = Convert.ToBase64String(Encoding.Unicode.GetBytes(text)),
            };
        });

        X509Certificate2 TsaCert(Rfc3161TimestampToken token)
        {
            var cms = token.AsSignedCms();
            return cms.SignerInfos.Count == 0 ? null : SignerCert(cms.SignerInfos[0], cms);
        }

        /// <summary>The TstInfo keys; times as "yyyy-MM-ddTHH:mm:ss" (UtcTime in UTC, LocalTime in local time).</summary>
        static JObject TstInfo(Rfc3161TimestampToken token, X509Certificate2 tsaCert)
        {
            var i = token.TokenInfo;
            var info = new JObject
            {
                ["LocalTime"] = i.Timestamp.LocalDateTime.ToString(DateFormat),
                ["UtcTime"] = i.Timestamp.UtcDateTime.ToString(DateFormat),
                ["Tsa"] = TsaName(i) ?? tsaCert?.Subject ?? "",
                ["Version"] = i.Version.ToString(),
                ["HashAlg"] = i.HashAlgorithmId.Value,
                ["HashValue"] = Hex(i.GetMessageHash().ToArray()),
                ["Serial"] = Hex(i.GetSerialNumber().ToArray()),
                ["Policy"] = i.PolicyId.Value,
                ["Ordering"] = i.IsOrdering.ToString(),
            };
            if (i.AccuracyInMicroseconds is long accuracy)
                info["Accuracy"] = accuracy.ToString();
            if (i.GetNonce() is { } nonce)
                info["Nonce"] = Hex(nonce.ToArray());
            return info;
        }

        /// <summary>The TSA field when it is a directoryName ([4] Name).</summary>
        static string TsaName(Rfc3161TimestampTokenInfo info)
        {
            if (info.GetTimestampAuthorityName() is not { } name || name.Span[0] != 0xA4)
                return null;
            var reader = new AsnReader(name, AsnEncodingRules.DER).ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 4, true));
            return new X500DistinguishedName(reader.ReadEncodedValue().Span).Name;
        }

        /// <summary>75: the data is a time-stamp token, or a signature whose signer carries one; the token must verify.</summary>
        ModeReply CheckEncapTsp(ModeRequest r)
        {
            var extra = new X509Certificate2Collection(Stores.All.ToArray());
            X509Certificate2 cert;
            bool valid;
            if (Rfc3161TimestampToken.TryDecode(r.Data, out var token, out _))
            {
                var i = token.TokenInfo;
                valid = token.VerifySignatureForHash(i.GetMessageHash().Span, i.HashAlgorithmId, out cert, extra);
            }
            else
            {
                var cms = DecodeCms(r.Data, null);
                var signer = Signers(cms.SignerInfos).FirstOrDefault(s => TimeStamps(s).Any())
                    ?? throw new ServiceFault(E_FILE, "The signature carries no time-stamp token.");
                token = TimeStamps(signer).First();
                valid = token.VerifySignatureForSignerInfo(signer, out cert, extra);
            }
            if (!valid)
                throw new ServiceFault(E_VERIFY, "The time-stamp token does not verify.");
            var info = TstInfo(token, cert);
            info["SignCert"] = CertJson.CertInfo(cert, Stores);
            return Bytes(Encoding.Unicode.GetBytes(info.ToString(Formatting.None)));
        }

        /// <summary>68: the content of an attached signature.</summary>
        ModeReply SignedContent(ModeRequest r)
        {
            var cms = DecodeCms(r.Data, null);
            if (cms.Detached)
                throw new ServiceFault(E_FILE, "The signature is detached: it holds no data.");
            return Bytes(cms.ContentInfo.Content);
        }

        /// <summary>76: the encapsulated content type and the certificates of a signature.</summary>
        ModeReply SignCmsInfo(ModeRequest r)
        {
            var cms = DecodeCms(r.Data, null);
            return Reply("CMSInfo", new JObject
            {
                ["ContentType"] = cms.ContentInfo.ContentType.Value,
                ["Certs"] = new JArray(cms.Certificates.Cast<X509Certificate2>().Select(c => CertJson.CertInfo(c, Stores))),
            });
        }

        /// <summary>59: prints what the signature's check shows.</summary>
        ModeReply Show(SignedCms cms)
        {
            Console.WriteLine($"[showsign] {(cms.Detached ? "detached" : "attached")} signature, {cms.SignerInfos.Count} signer(s)");
            foreach (var si in Signers(cms.SignerInfos))
            {
                var cert = SignerCert(si, cms);
                var v = SignerResult(si, cert);
                Console.WriteLine($"[showsign]   {cert?.Subject ?? "unknown signer"}: signature {v["SignatureVerifyResultString"]}; certificate {v["CertificateVerifyResultString"]}");
            }
            return new ModeReply();
        }

        /// <summary>79: `signatures` (Base64 detached signatures) over the data.</summary>
        ModeReply ShowSignMulty(ModeRequest r)
        {
            foreach (var signature in (r.Json["signatures"] as JArray ?? new JArray()).Select(t => (string)t))
                Show(DecodeCms(Convert.FromBase64String(signature), r.Data));
            return new ModeReply();
        }

        /// <summary>74: the elements in document order, as Asn1ItemData keys plus Level (the nesting depth).</summary>
        static JArray Asn1Tree(ReadOnlyMemory<byte> data, int level, JArray items)
        {
            try
            {
                var reader = new AsnReader(data, AsnEncodingRules.BER);
                while (reader.HasData)
                {
                    var tag = reader.PeekTag();
                    var encoded = reader.ReadEncodedValue();
                    AsnDecoder.ReadEncodedValue(encoded.Span, AsnEncodingRules.BER, out int offset, out int length, out _);
                    var content = encoded.Slice(offset, length);
                    items.Add(new JObject
                    {
                        ["Level"] = level,
                        ["TagClass"] = (int)tag.TagClass >> 6,
                        ["TagConstructedFlag"] = tag.IsConstructed ? 1 : 0,
                        ["TagNumber"] = tag.TagValue,
                        ["TagName"] = tag.TagClass == TagClass.Universal ? ((UniversalTagNumber)tag.TagValue).ToString() : $"{tag.TagClass} [{tag.TagValue}]",
                        ["HeaderLength"] = offset,
                        ["BytesToParseLength"] = length,
                        ["EncodedData"] = Convert.ToBase64String(encoded.Span),
                        ["BytesToParse"] = Convert.ToBase64String(content.Span),
                    });
                    if (tag.IsConstructed)
                        Asn1Tree(content, level + 1, items);
                }
            }
            catch (AsnContentException e)
            {
                throw new ServiceFault(E_FILE, "The data is not ASN.1 (DER/BER): " + e.Message);
            }
            return items;
        }
    }
}
