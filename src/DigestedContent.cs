using System.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// Represents a CMS EncryptedContentInfo structure (see RFC 3852).
/// </summary>
internal class DigestedContent : IAsn1Node
{
    /// <summary>
    /// Content type.
    /// </summary>
    private Asn1Oid type;

    /// <summary>
    /// Raw data representing the content.
    /// </summary>
    private OctetStringNode _content;

    /// <summary>
    /// Algorithm identifier applied to the content.
    /// </summary>
    private AlgorithmIdentifier info;

    /// <summary>
    /// Initializes a new DigestedContent instance.
    /// </summary>
    public DigestedContent()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DigestedContent" /> class.
    /// </summary>
    public DigestedContent(ContentInfo info, AlgorithmIdentifier aid)
    {
        // There is no null check on info, so a null ContentInfo throws from this line.
        type = new Asn1Oid(info.ContentType);
        // The content node is shared with info, not copied, so later changes through info appear
        // here.
        _content = info.GetContentObject();
        this.info = aid;
    }

    /// <summary>
    /// Makes a copy of the current instance.
    /// </summary>
    /// <returns>A copy of the current instance.</returns>
    public DigestedContent Clone()
    {
        DigestedContent clone = new DigestedContent();

        // The type and algorithm identifier are shared with the clone; only the content node is
        // copied.
        Asn1Oid t1 = type;
        if (t1 != null)
            clone.type = t1;
        AlgorithmIdentifier algorithmIdentifier = info;
        if (algorithmIdentifier != null)
            clone.info = algorithmIdentifier;

        if (_content != null)
            clone._content = _content.Clone();

        return clone;
    }

    /// <summary>
    /// Gets the content type.
    /// </summary>
    public Asn1Oid ContentType
    {
        get { return type; }
    }

    /// <summary>
    /// Gets the algorithm identifier applied to the content.
    /// </summary>
    public AlgorithmIdentifier DigestAlgorithm
    {
        get { return info; }
    }

    internal OctetStringNode GetContent()
    {
        return _content;
    }

    void IAsn1Node.WriteTag(Asn1Type tag, bool packed, int index)
    {
        Asn1DecodingStream.ValidateTagType(Asn1Type.Sequence, tag, packed);
    }

    IAsn1Node IAsn1Node.AddChild(Asn1Type tag, bool packed, int index)
    {
        switch (index)
        {
            case 0:
                type = new Asn1Oid();
                return type;
            case 1:
                info = new AlgorithmIdentifier();
                return info;
            // 65536 marks the optional context-tagged [0] element; it is decoded as an octet
            // string with an implicit tag.
            case 65536:
                _content = new OctetStringNode();
                return new Asn1TaggedNode(_content, 0, Asn1Type.OctetString);
            default:
                return null;
        }
    }

    void IAsn1Node.WriteContent(byte[] data, int offset, int count)
    {
    }

    void IAsn1Node.Close2()
    {
        if (type == null)
            throw new CryptographicException(StringLookup.GetString(69278));
        // Both the content type and the algorithm identifier are required; content is the only
        // optional part.
        if (info == null)
            throw new CryptographicException(StringLookup.GetString(69304));
    }

    void IAsn1Node.Accept(DerWriter writer)
    {
        if (_content == null)
        {
            writer.WriteSequenceItems(new IAsn1Node[] { type, info });
        }
        else
        {
            // When encoding, the content is wrapped as a sequence under [0], while decoding reads
            // [0] as a plain octet string, so the two forms differ.
            writer.WriteSequenceItems(new IAsn1Node[] { type, info,
                            new Asn1TaggedNode(new ContentWrapper(_content), 0, Asn1Type.Sequence) });
        }
    }

    internal SymmetricCryptoSettings GetHashAlgorithm()
    {
        // Throws if the algorithm identifier has not been set by the constructor or by decoding.
        return info.GetSymmetricKeyParameters();
    }
}
