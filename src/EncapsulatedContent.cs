/*
 * Holds a content type identifier and optional octet-string content as an ASN.1 node that can be
 * decoded and encoded. When decoding, the decoding stream asks AddChild for a node for each child
 * index and then calls Close2, which requires that a content type arrived. Accept writes either
 * the type alone, or the type followed by the content wrapped in a TaggedNode with tag 0.
 */
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;
using System.Security.Cryptography;

/// <summary>
/// Represents an CMS EncapsulatedContentInfo structure (see RFC 3852).
/// </summary>
internal class EncapsulatedContent : IAsn1Node
{
    /// <summary>
    /// Content's type.
    /// </summary>
    private Asn1Oid _contentType;

    /// <summary>
    /// Raw data representing the content.
    /// </summary>
    private OctetStringNode _content;

    public EncapsulatedContent()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="EncapsulatedContent" /> class.
    /// </summary>
    public EncapsulatedContent(ContentInfo info, bool detached)
    {
        // A null info falls back to a fixed type identifier and carries no content.
        if (info == null)
            _contentType = new Asn1Oid(StringLookup.GetString(69375));
        else
        {
            _contentType = new Asn1Oid(info.ContentType);

            // When detached, only the type is kept, so Accept writes a one-item sequence.
            // Otherwise the content node is shared with info, not copied.
            if (!detached)
                _content = info.GetContentObject();
        }
    }

    public Asn1Oid ContentType
    {
        get { return _contentType; }
    }

    public OctetStringNode GetContent()
    {
        return _content;
    }

    /// <summary>
    /// Passing null makes Accept omit the content item.
    /// </summary>
    public void SetContent(OctetStringNode content)
    {
        _content = content;
    }

    public EncapsulatedContent Clone()
    {
        EncapsulatedContent clone = new EncapsulatedContent();

        // The clone shares the type identifier object but gets its own clone of the content node.
        Asn1Oid t1 = _contentType;
        if (t1 != null)
            clone._contentType = t1;
        if (_content != null)
            clone._content = _content.Clone();
        return clone;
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
                _contentType = new Asn1Oid();
                return _contentType;
            // The returned wrapper holds the same node that _content now points to, so decoding
            // fills _content.
            case 65536:
                _content = new OctetStringNode();
                return new TaggedNode(_content, 0);
        }

        return null;
    }

    void IAsn1Node.WriteContent(byte[] data, int offset, int count)
    {
    }

    void IAsn1Node.Close2()
    {
        if (_contentType == null)
            throw new CryptographicException(StringLookup.GetString(69278));
    }

    void IAsn1Node.Accept(DerWriter writer)
    {
        if (_content == null)
        {
            writer.WriteSequenceItems(new IAsn1Node[] { _contentType });
        }
        else
        {
            writer.WriteSequenceItems(new IAsn1Node[] { _contentType, new TaggedNode(_content, 0) });
        }
    }
}
