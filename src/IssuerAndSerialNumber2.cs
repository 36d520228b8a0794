/*
 * Models a SEQUENCE of an issuer name followed by a serial-number INTEGER. It is built either from
 * values directly or by the decoder. The decoder calls WriteTag, then AddChild for positions 0 and
 * 1, then Close2, which requires both fields. Accept writes the two fields back in the same order.
 */
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Certificates;

internal class IssuerAndSerialNumber2 :IAsn1Node
{
	private SubjectNameNode _issuer;
	private IntegerValue _serialNumber;

	public IssuerAndSerialNumber2()
	{
	}

	public IssuerAndSerialNumber2(DistinguishedName issuer,byte[] serialNum)
	{
		_issuer=new SubjectNameNode(issuer);
		_serialNumber=new IntegerValue(serialNum);
	}

	public DistinguishedName Issuer
	{
		// Only valid after the two-argument constructor or after decoding; before that _issuer is
		// null.
		get{return _issuer.SubjectName;}
	}

	public byte[] SerialNumber
	{
		get{return _serialNumber.Content;}
	}

	#region IAsn1Node Members

	void IAsn1Node.WriteTag(Asn1Type type,bool constructed,int index)
	{
		Asn1DecodingStream.ValidateTagType(Asn1Type.Sequence,type,constructed);
	}

	IAsn1Node IAsn1Node.AddChild(Asn1Type type,bool constructed,int index)
	{
		// Children are matched by position only; a third child gets no node.
		switch(index)
		{
			case 0:
				_issuer=new SubjectNameNode();
				return _issuer;
			case 1:
				_serialNumber=new IntegerValue();
				return _serialNumber;
			default:
				return null;
		}
	}

	void IAsn1Node.WriteContent(byte[] data,int index,int length)
	{
		// no direct data
	}

	void IAsn1Node.Close2()
	{
		if(_issuer==null)
		{
			throw new CryptographicException("required parameter Issuer is missing");
		}
		if(_serialNumber==null)
		{
			throw new CryptographicException("required parameter serialNumber is missing");
		}

	}

	void IAsn1Node.Accept(DerWriter writer)
	{
		writer.WriteConstructed(Asn1Type.Sequence,
			new IAsn1Node[]{_issuer,_serialNumber});
	}

	#endregion
}
