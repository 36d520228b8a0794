using System.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// ASN.1 node for an RSA public key (RFC 8017 RSAPublicKey): a sequence of the modulus and the
/// public exponent.
/// </summary>
internal class RsaKeyParams : IAsn1Node
{
	private IntegerValue _modulus = new IntegerValue();
	private IntegerValue _exponent = new IntegerValue();
	private bool _complete;

	public RsaKeyParams()
	{
	}

	public RsaKeyParams(RSAParameters parameters)
	{
		this._modulus = new IntegerValue(parameters.Modulus, false);
		this._exponent = new IntegerValue(parameters.Exponent, false);
		this._complete = true;
	}

	/// <summary>
	/// Returns the modulus and the exponent without leading zeros.
	/// </summary>
	public RSAParameters GetParameters()
	{
		RSAParameters parameters = new RSAParameters();
		parameters.Modulus = IntegerValue.GetCanonicalBytes(this._modulus.Content);
		parameters.Exponent = IntegerValue.GetCanonicalBytes(this._exponent.Content);
		return parameters;
	}

	void IAsn1Node.WriteTag(Asn1Type type, bool constructed, int index)
	{
		Asn1DecodingStream.ValidateTagType(Asn1Type.Sequence, type, constructed);
	}

	IAsn1Node IAsn1Node.AddChild(Asn1Type type, bool constructed, int index)
	{
		switch (index)
		{
			case 0:
				return this._modulus;
			case 1:
				this._complete = true;
				return this._exponent;
			default:
				return null;
		}
	}

	void IAsn1Node.WriteContent(byte[] buffer, int offset, int count)
	{
	}

	void IAsn1Node.Close2()
	{
		if (!this._complete)
			throw new CryptographicException();
	}

	void IAsn1Node.Accept(DerWriter writer)
	{
		writer.WriteSequenceItems(this._modulus, this._exponent);
	}
}
