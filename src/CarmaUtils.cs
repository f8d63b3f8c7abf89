/*
 * Maps algorithm identifiers to hash-algorithm OIDs. GetHashAlgorithmNameFromUrl accepts
 * XML-signature URLs, URNs and some OIDs and returns the matching OID constant.
 * GetHashAlgorithmUrlFromSignatureAlgorithmUrl turns a signature-algorithm identifier into the
 * identifier of its hash, which can then be passed to the first method. Both return an empty
 * string for anything they do not list, and CarmaHashAlgorithm stores that empty result as its
 * OID.
 */
namespace Briraria.Carma.Cryptography
{
    internal static class CarmaUtils
    {
        public const string GostHashAlg = @"1.2.643.2.2.9";                               // ГОСТ Р 34.11-94 Алгоритм хэширования https://www.cbr.ru/StaticHtml/File/154143/ZIP_GOST_34.11-94.zip http://cpdn.cryptopro.ru/content/csp40/html/group__Constants.html и в полном названии https://www.rfc-editor.org/rfc/rfc5831.txt
        public const string Gost34112012256HashAlg = @"1.2.643.7.1.1.2.2";                // ГОСТ Р 34.11-2012 Алгоритм хэширования 256 бит https://www.rfc-editor.org/rfc/rfc7836.txt
        public const string Gost34112012512HashAlg = @"1.2.643.7.1.1.2.3";                // ГОСТ Р 34.11-2012 Алгоритм хэширования 512 бит https://www.rfc-editor.org/rfc/rfc7836.txt
        public const string STB34101312011HashAlg = @"1.2.112.0.2.0.34.101.31.81";       // СТБ 34.101.31-2011 Алгоритм хэширования (Belt)
        public const string STB34101312007HashAlg = @"1.3.6.1.4.1.12656.1.42";           // СТБ 34.101.31-2007 Алгоритм хэширования (Bel)
        public const string SHA1HashAlg = @"1.3.14.3.2.26";                              // SHA-1 Алгоритм хэширования
        public const string SHA256HashAlg = @"2.16.840.1.101.3.4.2.1";                   // SHA-256 Алгоритм хэширования
        public const string SHA384HashAlg = @"2.16.840.1.101.3.4.2.2";                   // SHA-384 Алгоритм хэширования
        public const string SHA512HashAlg = @"2.16.840.1.101.3.4.2.3";                   // SHA-512 Алгоритм хэширования
        /// <summary>
        /// MD2 and MD4 are not returned by either lookup below; MD5 is returned only for its single
        /// xmldsig-more URL.
        /// </summary>
        public const string MD2HashAlg = @"1.2.840.113549.2.2";                          // MD2 Алгоритм дайджеста сообщения (упразднен)
        public const string MD4HashAlg = @"1.2.840.113549.2.4";                          // MD4 Алгоритм дайджеста сообщения (упразднен)
        public const string MD5HashAlg = @"1.2.840.113549.2.5";                          // MD5 Алгоритм дайджеста сообщения (уязвим, исп-ть по необх.)

        public const string StoreNameKey = "StoreName";
        public const string StoreLocationKey = "StoreLocation";
        public const string StoreAddressKey = "StoreAddress";
        public const string CountKey = "Count";
        public const string CertCountKey = "CertCount";
        public const string CertInfoCountKey = "CertInfoCount";
        public const string CertIDKey = "CertID";
        public const string CertInfoKey = "CertInfo";
        public const string StoreCountKey = "StoreCount";
        public const string StoreKey = "Store";
        public const string AdditionalStoreKey = "AdditionalStore";
        public const string AdditionalStoresKey = "AdditionalStores";
        public const string CarmaTempStoreKey = "CARMATempStore";

        /// <summary>
        /// Определяет имя алгоритма хэширования.
        /// </summary>
        /// <param name="url">Строка, содержащая идентификатор алгоритма хэширования.</param>
        /// <returns>
        /// Строка, содержащая OID алгоритма хэширования.
        /// Если алгоритм не идентифицирован, возвращает пустую строку.
        /// </returns>
        public static string GetHashAlgorithmNameFromUrl(string url)
        {
            // Matching is exact and case-sensitive, because a switch on strings compares with
            // ordinal equality; a different case or extra whitespace falls to the default branch.
            switch (url)
            {
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-256":
                case "urn:EAEU:Digest:gostr34.11-2012-256":
                    return Gost34112012256HashAlg;

                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-512":
                case "urn:EAEU:Digest:gostr34.11-2012":
                    return Gost34112012512HashAlg;

                // Both the plain gostr3411 hash URLs and the combined gostr34102001-gostr3411
                // signature URLs land here, so such a signature URL can be passed directly.
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr3411":
                case "http://www.w3.org/2001/04/xmldsig-more#gostr3411":
                case "http://www.w3.org/2001/04/xmldsig-more#gostr34102001-gostr3411":
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102001-gostr3411":
                    return GostHashAlg;

                case "http://www.w3.org/2000/09/xmldsig#sha1":
                case "http://www.w3.org/2000/09/xmldsig#rsa-sha1":
                    return SHA1HashAlg;

                case "http://www.w3.org/2001/04/xmldsig-more#md5":
                    return MD5HashAlg;

                case "http://www.w3.org/2001/04/xmlenc#sha256":
                case "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256":
                    return SHA256HashAlg;

                case "http://www.w3.org/2001/04/xmldsig-more#sha384":
                    return SHA384HashAlg;

                case "http://www.w3.org/2001/04/xmlenc#sha512":
                case "http://www.w3.org/2001/04/xmldsig-more#rsa-sha512":
                    return SHA512HashAlg;

                // OIDs are accepted next to the URNs, and STB34101312011HashAlg maps to itself, so
                // a value that is already resolved can be passed again unchanged.
                case "urn:EAEU:Digest:belt-hash256":
                case "urn:EAEU:Signature:bign-with-hbelt":
                case "urn:EAEU:Signature:bign-ibs-with-hbelt":
                case "1.2.112.0.2.0.34.101.45.2.1":
                case STB34101312011HashAlg:
                    return STB34101312011HashAlg;

                // STB34101312007HashAlg also maps to itself, for the same reason as the group
                // above.
                case STB34101312007HashAlg:
                case "1.3.6.1.4.1.12656.1.37":
                case "1.3.6.1.4.1.12656.1.10":
                    return STB34101312007HashAlg;

                // An unknown identifier gives an empty string, not null; CarmaHashAlgorithm checks
                // for it with String.IsNullOrEmpty.
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Получить из идентификатора алгоритма подписи
        /// идентификатор ассоциированного алгоритма хэширования данных.
        /// </summary>
        /// <param name="url">Идентификатор алгоритма подписи.</param>
        /// <returns>
        /// Строка, содержащая идентификатор алгоритма хэширования.
        /// Если алгоритм не идентифицирован, возвращает пустую строку.
        /// </returns>
        public static string GetHashAlgorithmUrlFromSignatureAlgorithmUrl(string url)
        {
            // Most entries return a URL that GetHashAlgorithmNameFromUrl knows, but the STB
            // entries return OID constants directly; those OIDs are also listed in that method, so
            // chaining the two still works. For example, bign-with-hbelt gives
            // STB34101312011HashAlg, which the first method returns unchanged.
            switch (url)
            {
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102012-gostr34112012-256":
                    return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-256";

                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102012-gostr34112012-512":
                    return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-512";

                // The EAEU signature identifier without a suffix pairs with the digest URN that
                // the first method maps to the 512-bit constant, and the -256 one pairs with the
                // 256-bit URN.
                case "urn:EAEU:Signature:gostr34.10-2012":
                    return "urn:EAEU:Digest:gostr34.11-2012";

                case "urn:EAEU:Signature:gostr34.10-2012-256":
                    return "urn:EAEU:Digest:gostr34.11-2012-256";

                case "http://www.w3.org/2001/04/xmldsig-more#gostr34102001-gostr3411":
                    return "http://www.w3.org/2001/04/xmldsig-more#gostr3411";

                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102001-gostr3411":
                    return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr3411";

                case "http://www.w3.org/2000/09/xmldsig#rsa-sha1":
                    return "http://www.w3.org/2000/09/xmldsig#sha1";

                case "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256":
                    return "http://www.w3.org/2001/04/xmlenc#sha256";

                case "http://www.w3.org/2001/04/xmldsig-more#rsa-sha512":
                    return "http://www.w3.org/2001/04/xmlenc#sha512";

                case "urn:EAEU:Signature:bign-with-hbelt":
                case "urn:EAEU:Signature:bign-ibs-with-hbelt":
                case "1.2.112.0.2.0.34.101.45.2.1":
                    return STB34101312011HashAlg;

                case "1.3.6.1.4.1.12656.1.37":
                case "1.3.6.1.4.1.12656.1.10":
                    return STB34101312007HashAlg;

                // Unlisted signature identifiers give an empty string, which the first method also
                // maps to an empty string.
                default:
                    return string.Empty;
            }
        }
    }
}
