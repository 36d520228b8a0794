/*
 * ASN.1 node holding one octet string, encoded as a SEQUENCE whose single item is that string
 * under tag 0. CertificateIssuer uses the public constructor to wrap raw bytes for DER encoding.
 * The internal constructor and AddChild serve decoding, where the string object is created once
 * its child is reached.
 */
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;

class OctetStringNode2 : IAsn1Node
{
    OctetStringValue octetString;

    public OctetStringNode2(byte[] a)
    {
        this.octetString = new OctetStringValue(a);
    }

    public byte[] Content
    {
        get
        {
            // Content is null only when the node was built with the internal constructor and its
            // child has not been added yet.
            if (this.octetString == null)
                return null;

            return this.octetString.Content;
        }
    }

    internal OctetStringNode2()
    {
    }

    void IAsn1Node.WriteTag(Asn1Type a, bool b, int i)
    {
        // Only a SEQUENCE tag is accepted when this node is read.
        Asn1DecodingStream.ValidateTagType(Asn1Type.Sequence, a, b);
    }

    IAsn1Node IAsn1Node.AddChild(Asn1Type type, bool implicitTag, int index)
    {
        switch (index)
        {
            case 65536:
                this.octetString = new OctetStringValue();
                return new Asn1TaggedNode(this.octetString, 0, Asn1Type.OctetString);
        }

        return null;
    }

    void IAsn1Node.WriteContent(byte[] a, int b, int i)
    {
    }

    void IAsn1Node.Close2()
    {
    }

    void IAsn1Node.Accept(DerWriter a)
    {
        a.WriteSequenceItems(
                new Asn1TaggedNode(this.octetString, 0, Asn1Type.OctetString));
    }
}
