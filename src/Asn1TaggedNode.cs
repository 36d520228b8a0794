/*
 * Wraps another node and forwards tag writing, child creation, content and closing to it
 * unchanged, so the wrapped node builds the actual value. Only encoding differs: Accept hands the
 * encoder this node's own tag together with the wrapped node for an explicit write.
 */
using System;
using Rebex.Security.Cryptography.Asn1;

internal class Asn1TaggedNode: IAsn1Node {

    private IAsn1Node node;
    private readonly int tag;
    private readonly Asn1Type nodeType;

    internal IAsn1Node Inner {
        get { return this.node; }
    }

    public int Tag {
        get { return this.tag; }
    }

    public Asn1TaggedNode(IAsn1Node node, int tag, Asn1Type nodeType) {
        if (node == null)
            throw new ArgumentNullException(nameof(node));

        this.node = node;
        this.tag = tag;
        this.nodeType = nodeType;
    }

    public void WriteTag(Asn1Type outputType, bool isConstructed, int tag) {
        // check type
        Asn1DecodingStream.ValidateTagType(Asn1Type.Tagged, outputType, isConstructed);
        // The caller's outputType is only validated as a tagged type; the inner node receives the
        // type stored at construction instead, with the constructed flag and tag passed through.
        this.node.WriteTag(nodeType, isConstructed, tag);
    }

    public IAsn1Node AddChild(Asn1Type outputType, bool isConstructed, int tag) {
        return this.node.AddChild(outputType, isConstructed, tag);
    }

    public void WriteContent(byte[] data, int offset, int count) {
        this.node.WriteContent(data, offset, count);
    }

    public void Close2() {
        this.node.Close2();
    }

    void IAsn1Node.Accept(DerWriter encoder) {
        encoder.WriteExplicit(this.tag, node);
    }
}
