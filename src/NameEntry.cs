/*
 * Decodes and encodes an ASN.1 sequence with up to three optional tagged parts. While decoding,
 * AddChild creates the part for a recognised tag and returns it wrapped in a TaggedNode that
 * carries its index. CommonName and Issuer read through _pointName and return null if it was never
 * set.
 */
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography.Asn1;

public class NameEntry : IAsn1Node
{
	private NameValue _pointName;
	private ContentNode _reasons;
	private ContentNode _crlIssuer;

	public string CommonName
	{
		get
		{
			if (_pointName == null)
				return null;
			return _pointName.Value;
		}
	}

	internal DistinguishedName Issuer
	{
		get
		{
			if (_pointName == null)
				return null;
			return _pointName.Dn;
		}
	}

	internal NameEntry()
	{
	}

	public NameEntry(string value)
	{
		_pointName = new NameValue();
		_pointName.Value = value;
	}

	void IAsn1Node.WriteTag(Asn1Type type, bool constructed, int tag)
	{
		Asn1DecodingStream.ValidateTagType(Asn1Type.Sequence, type, constructed);
	}

	IAsn1Node IAsn1Node.AddChild(Asn1Type type, bool constructed, int tag)
	{
		switch (tag)
		{
			case 65536:
				_pointName = new NameValue();
				return new TaggedNode(_pointName, 0);
			case 65537:
				_reasons = new ContentNode();
				return new TaggedNode(_reasons, 1);
			case 65538:
				_crlIssuer = new ContentNode();
				return new TaggedNode(_crlIssuer, 2);
			default:
				// Unrecognised tags yield null, so no node is created for them.
				return null;
		}
	}

	void IAsn1Node.WriteContent(byte[] buffer, int offset, int count)
	{
	}

	void IAsn1Node.Close2()
	{
	}

	void IAsn1Node.Accept(DerWriter writer)
	{
		// Only _pointName is written, so decoded _reasons and _crlIssuer are not re-encoded.
		writer.WriteSequenceItems(new IAsn1Node[] { new TaggedNode(_pointName, 0) });
	}
}
