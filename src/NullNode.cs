/*
 * A sink for elements that no node accepted: it takes every callback, adopts all children as
 * itself and discards their bytes.
 */
using Rebex.Security.Cryptography.Asn1;

internal sealed class NullNode : IAsn1Node
{
	public static readonly NullNode Instance = new NullNode();

	private NullNode()
	{
	}

	public void WriteTag(Asn1Type a, bool b, int i)
	{
	}

	public IAsn1Node AddChild(Asn1Type a, bool b, int i)
	{
		return this;
	}

	public void WriteContent(byte[] a, int b, int i)
	{
	}

	public void Close2()
	{
	}

	void Rebex.Security.Cryptography.Asn1.IAsn1Node.Accept(DerWriter a)
	{
	}
}
