/*
 * ASN.1 SEQUENCE node with two optional fields: a boolean at child index 0 and an integer at index
 * 1. The fields are created during decoding through AddChild and written back in that order
 * through Accept. An absent field reads as a default, with Flag false and Number Int32.MaxValue.
 */
using System;
using Rebex.Security.Cryptography.Asn1;

class OptionalFieldsNode : IAsn1Node
{
    BooleanNode flagNode;
    IntegerValue numberNode;

    public OptionalFieldsNode()
    {
    }

    public Boolean Flag
    {
        get
        {
            if (this.flagNode == null)
                return false;
            return this.flagNode.GetValue();
        }
    }

    public Int32 Number
    {
        get
        {
            // Int32.MaxValue stands for an absent number, so through this property a present value
            // of Int32.MaxValue cannot be told apart from absence.
            if (this.numberNode == null)
                return Int32.MaxValue;
            return this.numberNode.ToInt32();
        }
    }

    void IAsn1Node.WriteTag(Asn1Type a, bool b, int i)
    {
        Asn1DecodingStream.ValidateTagType(Asn1Type.Sequence, a, b);
    }

    IAsn1Node IAsn1Node.AddChild(Asn1Type a, bool b, int i)
    {
        switch (i)
        {
            case 0:
                this.flagNode = new BooleanNode();
                return this.flagNode;
            case 1:
                this.numberNode = new IntegerValue();
                return this.numberNode;
        }

        // Children at any other index return null.
        return null;
    }

    void IAsn1Node.Close2()
    {
    }

    void IAsn1Node.WriteContent(byte[] a, int b, int i)
    {
    }

    void IAsn1Node.Accept(DerWriter a)
    {
        a.WriteSequenceItems(
                this.flagNode,
                this.numberNode);
    }
}
