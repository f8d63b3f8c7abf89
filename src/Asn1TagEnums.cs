/*
 * Enumerates the parts of an ASN.1 identifier: the tag class, the primitive or constructed form,
 * and the universal tag numbers.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;


using Oid = System.ValueTuple<string, string>;


namespace Briraria.Carma.Cryptography
{
    /// <summary>
    /// The class sits in the top two bits of an identifier octet and the form in bit 6, so octet
    /// 0x30 gives Universal, Constructed and tag 16, Sequence.
    /// </summary>
    public enum TagClasses : int
    {
        Universal = 0,
        Application = 1,
        ContextSpecific = 2,
        Private = 3
    }

    public enum TagConstructed : int
    {
        Primitive = 0,
        Constructed = 1
    }

    /// <summary>
    /// The numbers 13 to 15 and 29 have no member.
    /// </summary>
    public enum UniversalTags : int
    {
        Eoc = 0,
        Boolean = 1,
        Integer = 2,
        BitString = 3,
        OctetString = 4,
        NullTag = 5,
        Oid = 6,
        ObjDescriptor = 7,
        External = 8,
        Real = 9,
        Enumerated = 10,
        Embedded_Pdv = 11,
        Utf8String = 12,
        Sequence = 16,
        Set = 17,
        NumericString = 18,
        PrintableString = 19,
        T61String = 20,
        VideotexString = 21,
        IA5String = 22,
        UtcTime = 23,
        GeneralizedTime = 24,
        GraphicString = 25,
        VisibleString = 26,
        GeneralString = 27,
        UniversalString = 28,
        BmpString = 30
    }
}
