/*
 * Represents a SEQUENCE of an algorithm identifier followed by an octet string of key bytes. It is
 * filled either by the constructor or by the ASN.1 decoder. When decoding, AddChild creates a
 * fresh AlgorithmIdentifier for item 0 and an OctetStringValue for item 1, and Close2 throws if
 * either was never created. The constructor pairs the given OID with an encoded NULL parameter,
 * and Accept writes both items in that order.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;

// Algorithm identifier followed by the key data octet string
internal class KeyAlgorithmInfo : IAsn1Node
{
	private AlgorithmIdentifier algorithm;
	private OctetStringValue privateKey;

	public KeyAlgorithmInfo() { }

	public KeyAlgorithmInfo(ObjectIdentifier privateKeyAlgorithmObjectIdentifier, byte[] privateKey)
	{
		this.algorithm = new AlgorithmIdentifier(privateKeyAlgorithmObjectIdentifier, new NullValue().EncodeToBytes());
		this.privateKey = new OctetStringValue(privateKey, false);
	}

	/// <summary>
	/// Both properties read through the fields, so on an instance from the parameterless
	/// constructor they throw until decoding has filled them.
	/// </summary>
	public ObjectIdentifier Algorithm { get { return algorithm.Oid; } }
	public byte[] KeyData { get { return privateKey.Content; } }

	void IAsn1Node.WriteTag(Asn1Type type, bool constructed, int expectedItemCount)
	{
		Asn1DecodingStream.ValidateTagType(Asn1Type.Sequence, type, constructed);
	}

	IAsn1Node IAsn1Node.AddChild(Asn1Type type, bool constructed, int itemindex)
	{
		switch (itemindex)
		{
			case 0: algorithm = new AlgorithmIdentifier(); return algorithm;
			case 1: privateKey = new OctetStringValue(); return privateKey;
			default: return null;
		}
	}

	void IAsn1Node.WriteContent(byte[] buffer, int start, int length)
	{
		// do nothing
	}

	void IAsn1Node.Close2()
	{
		if (algorithm == null)
			throw new CryptographicException("DSAParameters must have a non-null value.");
		if (privateKey == null)
			throw new CryptographicException("PrivateKeyBytes must have a non-null value.");
	}

	public void Accept(DerWriter writer)
	{
		writer.WriteSequenceItems(new IAsn1Node[] { algorithm, privateKey });
	}
}
