/*
 * Two ASN.1 nodes that yield a SubjectIdentifier from whichever alternative is present.
 * SubjectIdentifierBuilder fixes its alternative at construction, either from an existing value or
 * from a tag, and exposes the wrapping node through GetNode. SubjectIdentifierNode chooses during
 * decoding: WriteTag must run first, because it creates the inner node that AddChild,
 * WriteContent, Close2 and Accept forward to. In both classes ToSubjectIdentifier reads whichever
 * value field was filled.
 */
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

internal class SubjectIdentifierBuilder
{
    /// <summary>
    /// Each constructor sets at most one of the two value fields, and node wraps that same object,
    /// so content decoded through node ends up in the field ToSubjectIdentifier reads.
    /// </summary>
    private IssuerAndSerialNumber2 issuerAndSerialNumber;
    private OctetStringValue keyIdentifier;
    private IAsn1Node node;

    public SubjectIdentifierBuilder(IssuerAndSerialNumber2 issuerSerial)
    {
        this.issuerAndSerialNumber = issuerSerial;
        this.node = new Asn1TaggedNode(this.issuerAndSerialNumber, 0, Asn1Type.Sequence);
    }

    public SubjectIdentifierBuilder(OctetStringValue subjectKeyIdentifier)
    {
        this.keyIdentifier = subjectKeyIdentifier;
        this.node = new Asn1TaggedNode(this.keyIdentifier, 2, Asn1Type.OctetString);
    }

    /// <summary>
    /// Issuer and serial number takes precedence. With neither field set, as after an unhandled
    /// tag, the result is null.
    /// </summary>
    public SubjectIdentifier ToSubjectIdentifier()
    {
        if (this.issuerAndSerialNumber != null)
        {
            return new SubjectIdentifier(this.issuerAndSerialNumber);
        }
        else if (this.keyIdentifier != null)
        {
            return new SubjectIdentifier(this.keyIdentifier);
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// Any tag other than the two handled values gives a NullNode, and ToSubjectIdentifier then
    /// returns null.
    /// </summary>
    public SubjectIdentifierBuilder(int tag)
    {
        // Each handled tag creates an empty value for the decoder to fill, wrapped the same way as
        // in the value-taking constructors.
        switch (tag)
        {
            case 65536:
                this.issuerAndSerialNumber = new IssuerAndSerialNumber2();
                this.node = new Asn1TaggedNode(this.issuerAndSerialNumber, 0, Asn1Type.Sequence);
                break;
            case 65538:
                this.keyIdentifier = new OctetStringValue();
                this.node = new Asn1TaggedNode(this.keyIdentifier, 2, Asn1Type.OctetString);
                break;
            default:
                this.node = NullNode.Instance;
                break;
        }
    }

    public IAsn1Node GetNode()
    {
        return this.node;
    }
}

/// <summary>
/// Unlike the builder, this node also accepts a public key info alternative.
/// </summary>
internal class SubjectIdentifierNode : IAsn1Node
{
    private IssuerAndSerialNumber2 issuerAndSerialNumber;
    private OctetStringValue keyIdentifier;
    private PublicKeyInfo2 publicKeyInfo;
    private IAsn1Node node;

    public SubjectIdentifier ToSubjectIdentifier()
    {
        if (this.issuerAndSerialNumber != null)
        {
            return new SubjectIdentifier(this.issuerAndSerialNumber);
        }
        else if (this.keyIdentifier != null)
        {
            return new SubjectIdentifier(this.keyIdentifier);
        }
        else if (this.publicKeyInfo != null)
        {
            return new SubjectIdentifier(this.publicKeyInfo);
        }
        else
        {
            return null;
        }
    }

    public SubjectIdentifierNode()
    {
    }

    #region IAsn1Node implementation
    /// <summary>
    /// First checks that the tag is valid for a choice, then creates the field that matches
    /// tagValue and passes the same tag on so the chosen node checks it as well. Tag 0 uses the
    /// issuer and serial object directly as the node; the other two handled tags are wrapped. An
    /// unknown tag leaves every field null, so ToSubjectIdentifier returns null.
    /// </summary>
    void IAsn1Node.WriteTag(Asn1Type type, bool constructed, int tagValue)
    {
        Asn1DecodingStream.ValidateTagType(Asn1Type.Choice, type, constructed);
        switch (tagValue)
        {
            case 0:
                this.node = this.issuerAndSerialNumber = new IssuerAndSerialNumber2();
                break;
            case 65536:
                this.keyIdentifier = new OctetStringValue();
                this.node = new Asn1TaggedNode(this.keyIdentifier, 0, Asn1Type.OctetString);
                break;
            case 65537:
                this.publicKeyInfo = new PublicKeyInfo2();
                this.node = new Asn1TaggedNode(this.publicKeyInfo, 1, Asn1Type.Sequence);
                break;
            default:
                this.node = NullNode.Instance;
                break;
        }
        this.node.WriteTag(type, constructed, tagValue);
    }

    /// <summary>
    /// Before WriteTag has set node, children are refused with null.
    /// </summary>
    IAsn1Node IAsn1Node.AddChild(Asn1Type type, bool constructed, int tagValue)
    {
        if (this.node != null)
        {
            return this.node.AddChild(type, constructed, tagValue);
        }
        return null;
    }


    /// <summary>
    /// Content that arrives before WriteTag is dropped.
    /// </summary>
    void IAsn1Node.WriteContent(byte[] der, int derpos, int length)
    {
        if (this.node != null)
        {
            this.node.WriteContent(der, derpos, length);
        }
    }

    void IAsn1Node.Close2()
    {
        if (this.node != null)
        {
            this.node.Close2();
        }
    }

    /// <summary>
    /// Needs WriteTag to have run first, since node is otherwise null here.
    /// </summary>
    void IAsn1Node.Accept(DerWriter writer)
    {
        this.node.Accept(writer);
    }
    #endregion IAsn1Node implementation
}
