using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// Signed content of a <see cref="SignedCertificate2"/> record, decoded as a certificate body:
/// the subject name and the public key it binds.
/// </summary>
internal class CertificateKeyData : IAsn1Node
{
	private readonly TbsCertificate _body = new TbsCertificate();

	/// <summary>
	/// Gets the subject name as text.
	/// </summary>
	public string Subject
	{
		get { return _body.Subject.ToString(); }
	}

	public PublicKeyInfo PublicKey
	{
		get { return _body.PublicKey; }
	}

	void IAsn1Node.WriteTag(Asn1Type type, bool constructed, int tag)
	{
		((IAsn1Node)_body).WriteTag(type, constructed, tag);
	}

	IAsn1Node IAsn1Node.AddChild(Asn1Type type, bool constructed, int tag)
	{
		return ((IAsn1Node)_body).AddChild(type, constructed, tag);
	}

	void IAsn1Node.WriteContent(byte[] data, int offset, int size)
	{
		((IAsn1Node)_body).WriteContent(data, offset, size);
	}

	void IAsn1Node.Close2()
	{
		((IAsn1Node)_body).Close2();
	}

	void IAsn1Node.Accept(DerWriter writer)
	{
		((IAsn1Node)_body).Accept(writer);
	}
}
