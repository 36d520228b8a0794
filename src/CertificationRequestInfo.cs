/*
 * Decodes and writes the body of a certification request as a sequence of a version, a subject
 * name, subject public key info and a context-tagged set of attributes. The decoder calls
 * WriteTag, then AddChild for each element, then Close2. Accept writes the same four items back in
 * that order. A new instance starts at version 0, and decoding replaces each field with the node
 * that AddChild hands back.
 */
using Rebex.Security.Cryptography.Pkcs;
using Asn1 = Rebex.Security.Cryptography.Asn1;

internal class CertificationRequestInfo : Asn1.IAsn1Node
{
    private IntegerValue version;

    private SubjectNameNode subjectName;

    private PublicKeyInfo subjectPublicKey;

    /// <summary>
    /// Created once and never replaced. Decoding fills this same collection through a tagged
    /// wrapper, and Close2 makes it read-only, so Attributes always returns this one instance.
    /// </summary>
    private CryptographicAttributeCollection attributes = new CryptographicAttributeCollection();

    public Rebex.Security.Certificates.DistinguishedName SubjectName
    {
        get
        {
            return subjectName.SubjectName;
        }
        set
        {
            if (value == null)
            {
                subjectName = null;
            }
            else
            {
                subjectName = new SubjectNameNode(value);
            }
        }
    }

    public CryptographicAttributeCollection Attributes
    {
        get
        {
            return attributes;
        }
    }

    public PublicKeyInfo SubjectPublicKey
    {
        get
        {
            return subjectPublicKey;
        }
        set
        {
            subjectPublicKey = value;
        }
    }

    internal CertificationRequestInfo()
    {
        // Defaults a new request to the integer value 0 (v1); decoding replaces it.
        version = new IntegerValue(0);
    }

    void Asn1.IAsn1Node.WriteTag(Asn1.Asn1Type tagType, bool constructed, int index)
    {
        Asn1DecodingStream.ValidateTagType(Asn1.Asn1Type.Sequence, tagType, constructed);
    }

    Asn1.IAsn1Node Asn1.IAsn1Node.AddChild(Asn1.Asn1Type tagType, bool constructed, int index)
    {
        Asn1.IAsn1Node result;
        // Indexes 0 to 2 are the sequence positions of the version, subject name and key. Index
        // 65536 is paired here with context tag 0 for the attributes set, the same wrapping Accept
        // uses. Any other index yields null.
        switch (index)
        {
            default:
                result = ((index == 65536) ? new Asn1TaggedNode(attributes, 0, Asn1.Asn1Type.Set) : null);
                break;
            case 0:
                version = new IntegerValue();
                result = version;
                break;
            case 1:
                subjectName = new SubjectNameNode();
                result = subjectName;
                break;
            case 2:
                subjectPublicKey = new PublicKeyInfo();
                result = subjectPublicKey;
                break;
        }
        return result;
    }

    void Asn1.IAsn1Node.WriteContent(byte[] data, int offset, int count)
    {
    }

    void Asn1.IAsn1Node.Close2()
    {
        // The version, subject name and public key are required, and a missing one stops decoding
        // with a CryptographicException.
        if (version == null)
        {
            throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(66483));
        }
        if (subjectName == null)
        {
            throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(68676));
        }
        if (subjectPublicKey == null)
        {
            throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(68629));
        }
        // The key's algorithm is locked and the attributes are set read-only only after all three
        // required parts are present.
        subjectPublicKey.LockAlgorithm();
        attributes.SetReadOnly();
    }

    void Asn1.IAsn1Node.Accept(DerWriter writer)
    {
        // The attributes set is always written as the fourth item under context tag 0, even when
        // it is empty.
        Asn1.IAsn1Node[] t = new Asn1.IAsn1Node[4] { version, subjectName, subjectPublicKey, new Asn1TaggedNode(attributes, 0, Asn1.Asn1Type.Set) };
        writer.WriteSequenceItems(t);
    }
}
