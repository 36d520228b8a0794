/*
 * Decodes a sequence of names: each child, whatever its tag, becomes a new NameEntry appended in
 * order.
 */
using Rebex.Security.Cryptography.Asn1;

public class SequenceOfNames : Asn1Collection<NameEntry>, IAsn1Node
{
	public SequenceOfNames()
		: base(Asn1Type.Sequence)
	{
	}

	IAsn1Node IAsn1Node.AddChild(Asn1Type type, bool constructed, int tag)
	{
		NameEntry entry = new NameEntry();
		InnerList.Add(entry);
		return entry;
	}

	void IAsn1Node.Close2()
	{
	}
}
