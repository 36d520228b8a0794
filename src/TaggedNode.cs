/*
 * Wraps a node under a context tag number. While decoding, it accepts only a constructed tag and
 * gives its inner node to the first child only; a later AddChild finds inner null and throws.
 * Accept passes the tag and inner node to the writer.
 */
using System;
using System.Security.Cryptography;

using Rebex.Security.Cryptography.Asn1;

internal class TaggedNode : IAsn1Node
{
	private IAsn1Node inner;

	private readonly int tag;

	public TaggedNode(IAsn1Node a, int b)
	{
		if (a == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(35934));
		}
		this.inner = a;
		this.tag = b;
	}

	public void WriteTag(Asn1Type a, bool b, int i)
	{
		if (!b)
		{
			throw new CryptographicException(StringLookup.GetString(91868));
		}
		Asn1DecodingStream.ValidateTagType(Asn1Type.Tagged, a, b);
	}

	public IAsn1Node AddChild(Asn1Type a, bool b, int i)
	{
		IAsn1Node asn1Node = this.inner;
		if (asn1Node == null)
		{
			throw new CryptographicException(StringLookup.GetString(91895));
		}
		IAsn1Node asn1Node1 = this.inner;
		this.inner = null;
		return asn1Node1;
	}

	public void WriteContent(byte[] a, int b, int i)
	{
	}

	public void Close2()
	{
	}

	void Rebex.Security.Cryptography.Asn1.IAsn1Node.Accept(DerWriter a)
	{
		a.WriteContextNode(this.tag, this.inner);
	}
}
