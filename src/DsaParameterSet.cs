/*
 * Holds DSA domain parameters as three ASN.1 integers and converts them from a DER SEQUENCE into
 * .NET DSAParameters and back. During decoding the IAsn1Node callbacks run in turn: WriteTag
 * checks for a constructed SEQUENCE, AddChild hands out p, q and g by position, and Close2 rejects
 * input that never reached the third item. ParseDsaParameters runs the decoder, builds the
 * DSAParameters and adds J. Accept writes the three integers back in the same order.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;

// DSA domain parameters (P, Q, G).
internal class DsaParameterSet : IAsn1Node
{
	/// <summary>
	/// Set only when AddChild reaches index 2, so Close2 can reject a sequence with fewer than
	/// three integers.
	/// </summary>
	private bool gFound;

	private readonly IntegerValue p = new IntegerValue();
	private readonly IntegerValue q = new IntegerValue();
	private readonly IntegerValue g = new IntegerValue();

	internal DsaParameterSet() { }

	internal DsaParameterSet(IntegerValue p, IntegerValue q, IntegerValue g)
	{
		this.p = p;
		this.q = q;
		this.g = g;
	}

	public DSAParameters ToDsaParameters()
	{
		DSAParameters dsaParams = new DSAParameters();

		dsaParams.P = IntegerValue.GetCanonicalBytes(p.Content);
		dsaParams.Q = IntegerValue.GetCanonicalBytes(q.Content);
		dsaParams.G = IntegerValue.GetCanonicalBytes(g.Content);

		return dsaParams;
	}

	void IAsn1Node.WriteTag(Asn1Type type, bool constructed, int expectedItemCount)
	{
		Asn1DecodingStream.ValidateTagType(Asn1Type.Sequence, type, constructed);
	}

	IAsn1Node IAsn1Node.AddChild(Asn1Type type, bool constructed, int itemindex)
	{
		switch (itemindex)
		{
			case 0: return p;
			case 1: return q;
			case 2: gFound = true; return g;
			default: return null;
		}
	}

	void IAsn1Node.WriteContent(byte[] buffer, int start, int length)
	{
		// do nothing
	}

	void IAsn1Node.Close2()
	{
		if (gFound == false)
			throw new CryptographicException("ASN1 node is missing a required value.");
	}

	public void Accept(DerWriter writer)
	{
		writer.WriteSequenceItems(new IAsn1Node[] { p, q, g });
	}

	/// <summary>
	/// Imports the DSA domain parameters from ASN.1 encoded data.
	/// </summary>
	/// <param name="keydata">The data to import from.</param>
	/// <returns>Preloaded DSA parameters.</returns>
	internal static DSAParameters ParseDsaParameters(byte[] keydata)
	{
		DsaParameterSet parameters = new DsaParameterSet();

		Asn1DecodingStream.Decode(parameters, keydata);

		// The next step derives J from P and Q. For example, P = 23 and Q = 11 give (23 - 1) / 11
		// = 2, which is stored through ToByteArray(false).
		DSAParameters result = parameters.ToDsaParameters();

		// calculate 'J' = (P - 1) / Q
		result.J = ((LargeInteger.FromUnsignedBytes(result.P) - (LargeInteger)1) / LargeInteger.FromUnsignedBytes(result.Q)).ToByteArray(false);
		return result;
	}
}
