/*
 * Represents an ASN.1 ENUMERATED value over raw content bytes. By default it copies the bytes, so
 * the caller's later edits don't reach the node. Decode fills an empty node after WriteTag checks
 * the tag type.
 */
using System;
using Rebex.Security.Cryptography.Asn1;
#pragma warning disable CS1591, CS0105, CA1416, CA2101

internal class EnumeratedNode : PrimitiveNode
{
    internal EnumeratedNode() { }
    public EnumeratedNode(byte[] data)
        : this(data, true) { }
    /// <summary>
    /// InternalGetCopy throws on null. With makeCopy false the caller's array goes to the base
    /// unchecked and is shared, so changes on either side show in the other.
    /// </summary>
    public EnumeratedNode(byte[] data, bool makeCopy)
        : base(Asn1Type.Enumerated, makeCopy ? InternalGetCopy(data) : data) { }

    private static byte[] InternalGetCopy(byte[] data)
    {
        if (data == null)
            throw new ArgumentNullException(StringLookup.GetString(8531));
        return (byte[])data.Clone();
    }
    public override void WriteTag(Asn1Type identifier, Boolean constructedEncoding, Int32 tag)
    {
        Asn1DecodingStream.ValidateTagType(Asn1Type.Enumerated, identifier, constructedEncoding);
        base.WriteTag(identifier, constructedEncoding, tag);
    }
    public static EnumeratedNode Decode(byte[] data)
    {
        EnumeratedNode b = new EnumeratedNode();
        Asn1DecodingStream.Decode(b, data, 0, data.Length);
        return b;
    }
}
