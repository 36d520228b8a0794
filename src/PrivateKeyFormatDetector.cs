/*
 * Guesses a key encoding from the shape of a top-level DER SEQUENCE, without keeping any element
 * content. AddChild records the tag types of the first four elements and the total element count,
 * and returns null for every child. TryDetect decodes with it and maps that pattern to a format
 * and an algorithm, returning false for any pattern it does not know.
 */
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;

internal class PrivateKeyFormatDetector : IAsn1Node
{
    /// <summary>
    /// Holds only the first four element types; _count still counts every element.
    /// </summary>
    private Asn1Type[] _types = new Asn1Type[4];
    private int _count;

    public PrivateKeyFormatDetector()
    {
    }

    public static bool TryDetect(byte[] data, int length, out PrivateKeyInfo.KeyFormat format, out KeyAlgorithm algorithm, out string name)
    {
        var detector = new PrivateKeyFormatDetector();
        Asn1DecodingStream.Decode(detector, data, 0, length);
        name = null;
        int unknownAlgorithm = -1;
        algorithm = (KeyAlgorithm)unknownAlgorithm;
        // On a false return, format stays None and algorithm stays the value cast from -1.
        format = PrivateKeyInfo.KeyFormat.None;

        if (detector._types[0] != Asn1Type.Integer)
        {
            // When the first element is not an INTEGER, only a two-element sequence qualifies. An
            // OCTET STRING second marks an encrypted PKCS#8 key, and a BIT STRING second marks
            // SubjectPublicKeyInfo.
            if (detector._count != 2)
            {
                return false;
            }
            if (detector._types[1] == Asn1Type.OctetString)
            {
                format = PrivateKeyInfo.KeyFormat.EncryptedPkcs8;
                algorithm = KeyAlgorithm.Unsupported;
                return true;
            }
            if (detector._types[1] != Asn1Type.BitString)
            {
                return false;
            }
            format = PrivateKeyInfo.KeyFormat.SubjectPublicKeyInfo;
            algorithm = KeyAlgorithm.Unsupported;
            return true;
        }

        // Two integers alone are an RSA public key: the modulus and the exponent.
        if (detector._count == 2 && detector._types[1] == Asn1Type.Integer)
        {
            format = PrivateKeyInfo.KeyFormat.RsaPublicKey;
            algorithm = KeyAlgorithm.RSA;
            return true;
        }

        if (detector._count < 3)
        {
            return false;
        }

        // With three leading integers the form is traditional. Six elements mean DSA, as
        // DsaPrivateKey writes, and nine or more mean RSA, as RsaPrivateKey writes nine or ten.
        // Counts of 3, 4, 5, 7 and 8 return false.
        if (detector._types[1] == Asn1Type.Integer)
        {
            if (detector._types[2] != Asn1Type.Integer)
            {
                return false;
            }
            name = "";
            format = PrivateKeyInfo.KeyFormat.Traditional;
            if (detector._count == 6)
            {
                algorithm = KeyAlgorithm.DSA;
                return true;
            }
            if (detector._count < 9)
            {
                return false;
            }
            algorithm = KeyAlgorithm.RSA;
            return true;
        }

        // An INTEGER followed by a non-integer and then an OCTET STRING is read as PKCS#8.
        if (detector._types[2] == Asn1Type.OctetString)
        {
            format = PrivateKeyInfo.KeyFormat.Pkcs8;
            algorithm = KeyAlgorithm.Unsupported;
            return true;
        }
        return false;
    }

    void IAsn1Node.WriteTag(Asn1Type type, bool constructed, int index)
    {
        Asn1DecodingStream.ValidateTagType(Asn1Type.Sequence, type, constructed);
    }

    IAsn1Node IAsn1Node.AddChild(Asn1Type type, bool constructed, int index)
    {
        // Records the count as the last index plus one; for example, elements at indices 0 to 8
        // leave _count at 9.
        this._count = index + 1;
        if (index < 4)
        {
            this._types[index] = type;
        }
        return null;
    }

    void IAsn1Node.WriteContent(byte[] buffer, int offset, int count)
    {
    }

    void IAsn1Node.Close2()
    {
    }

    public void Accept(DerWriter writer)
    {
    }
}
