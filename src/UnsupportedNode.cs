/*
 * Wraps a node for encoding only: every decoding callback throws NotSupportedException, and Accept
 * writes the inner node between EnterDepth and ExitDepth on the writer.
 */
using System;

using Rebex.Security.Cryptography.Asn1;

internal class UnsupportedNode : IAsn1Node
{
	private readonly IAsn1Node inner;

	public UnsupportedNode(IAsn1Node a)
	{
		this.inner = a;
	}

	void Rebex.Security.Cryptography.Asn1.IAsn1Node.WriteTag(Asn1Type a, bool b, int i)
	{
		throw new NotSupportedException();
	}

	IAsn1Node Rebex.Security.Cryptography.Asn1.IAsn1Node.AddChild(Asn1Type a, bool b, int i)
	{
		throw new NotSupportedException();
	}

	void Rebex.Security.Cryptography.Asn1.IAsn1Node.Close2()
	{
		throw new NotSupportedException();
	}

	void Rebex.Security.Cryptography.Asn1.IAsn1Node.WriteContent(byte[] a, int b, int i)
	{
		throw new NotSupportedException();
	}

	void Rebex.Security.Cryptography.Asn1.IAsn1Node.Accept(DerWriter a)
	{
		DerWriter writer = a;
		writer.EnterDepth();
		// ExitDepth is reached only if the inner Accept returns without throwing.
		this.inner.Accept(a);
		writer.ExitDepth();
	}
}
