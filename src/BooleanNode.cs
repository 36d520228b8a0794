/*
 * Represents an ASN.1 BOOLEAN whose content is a single octet, 0xff for true and 0x00 for false. A
 * node is built either from a value or by Decode through Asn1DecodingStream, where WriteTag first
 * checks that the tag is a primitive BOOLEAN.
 */
using System;
using Rebex.Security.Cryptography.Asn1;
#pragma warning disable CS1591, CS0105, CA1416, CA2101

internal class BooleanNode : PrimitiveNode
{
    public BooleanNode()
    {
    }
    public BooleanNode(bool value)
        : base(Asn1Type.Boolean, InternalEncodeValue(value)) { }

    private static byte[] InternalEncodeValue(bool value)
    {
        byte[] tmp = new byte[1];
        tmp[0] = value ? (byte)0xff : (byte)0x00;
        return tmp;
    }
    public override void WriteTag(Asn1Type identifier, Boolean constructedEncoding, Int32 tagNo)
    {
        Asn1DecodingStream.ValidateTagType(Asn1Type.Boolean, identifier, constructedEncoding);
        base.WriteTag(identifier, constructedEncoding, tagNo);
    }

    public bool GetValue()
    {
        byte[] data = Content;
        // Only a single octet equal to 0xff reads as true; any other octet, null content, empty
        // content or longer content reads as false.
        if (data != null && data.Length == 1)
            return (data[0] == 0xff);
        return false;
    }
    public static BooleanNode Decode(byte[] data)
    {
        BooleanNode b = new BooleanNode();
        Asn1DecodingStream.Decode(b, data, 0, data.Length);
        return b;
    }
}
