using System;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// Wraps an octet string node for encoding only.
/// </summary>
internal class ContentWrapper : IAsn1Node
{
    /// <summary>
    /// Backing store.
    /// </summary>
    private readonly OctetStringNode _store;

    /// <summary>
    /// Initializes a new instance of the <see cref="ContentWrapper"/> class.
    /// </summary>
    public ContentWrapper(OctetStringNode store)
    {
        // The store is not checked for null; this type is only used for writing and all of its
        // decoding members throw.
        _store = store;
    }

    void IAsn1Node.WriteTag(Asn1Type tag, bool packed, int index)
    {
        // not used
        throw new NotSupportedException();
    }

    IAsn1Node IAsn1Node.AddChild(Asn1Type tag, bool packed, int index)
    {
        // not used
        throw new NotSupportedException();
    }

    void IAsn1Node.WriteContent(byte[] data, int offset, int count)
    {
        // not used
        throw new NotSupportedException();
    }

    void IAsn1Node.Close2()
    {
        // not used
        throw new NotSupportedException();
    }

    void IAsn1Node.Accept(DerWriter writer)
    {
        // Writes the octet string as the only item of a sequence, giving the outer [0] tag a
        // constructed body.
        writer.WriteSequenceItems(new IAsn1Node[] { _store });
    }
}
