/*
 * Represents a SEQUENCE of an algorithm identifier followed by key data. The decoder fills it
 * through AddChild for positions 0 and 1, Close2 checks it, and Accept re-encodes it in the same
 * order. It has no constructor that takes values, so its properties are only meaningful after
 * decoding.
 */
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Certificates;

internal class PublicKeyInfo2:IAsn1Node
{
	private AlgorithmIdentifier _algorithm;
	private ContentNode _octets;

	public PublicKeyInfo2()
	{

	}

	public AlgorithmIdentifier Algorithm
	{
		get
		{
			// read-only
			return _algorithm;
		}
	}

	
	public byte[] PublicKey
	{
		get
		{
			// read-only
			return _octets.Data;
		}
	}

	#region IAsn1Node Members

	void IAsn1Node.WriteTag(Asn1Type type,bool constructed,int index)
	{
		Asn1DecodingStream.ValidateTagType(Asn1Type.Sequence,type,constructed);
	}

	IAsn1Node IAsn1Node.AddChild(Asn1Type type,bool constructed,int index)
	{
		// The child's type is ignored: position 1 always becomes a ContentNode, whatever its ASN.1
		// type.
		switch(index)
		{
			case 0:
				_algorithm=new AlgorithmIdentifier();
				return _algorithm;
			case 1:
				_octets=new ContentNode();
				return _octets;
			default:
				return null;
		}
	}

	void IAsn1Node.WriteContent(byte[] data,int index,int length)
	{
		
	}

	void IAsn1Node.Close2()
	{
		if(_algorithm==null)
		{
			throw new CryptographicException("Required parameter algorithm is missing");
		}
		if(_octets==null)
		{
			throw new CryptographicException("Required parameter octets is missing");
		}
	}

	void IAsn1Node.Accept(DerWriter writer)
	{
		writer.WriteConstructed(Asn1Type.Sequence,
			new IAsn1Node[]{_algorithm,_octets});
	}

	#endregion
}
