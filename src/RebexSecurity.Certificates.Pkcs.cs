/// <summary>
/// Parses a DER-encoded signed structure made of three sequence items (signed content, signature
/// algorithm and signature value) and checks its signature. The constructor passes itself to
/// Asn1DecodingStream, which creates the children by position through AddChild. Close2 then
/// requires all three and decodes the signed bytes into keyData, which supplies the public key and
/// the subject. VerifySignature checks the signature with that same embedded key, so it passes only
/// when the content is signed by its own key and the subject matches.
/// </summary>
internal class SignedCertificate2 : Rebex.Security.Cryptography.Asn1.IAsn1Node
{
	private ContentNode signedContent;

	private Rebex.Security.Cryptography.Pkcs.AlgorithmIdentifier signatureAlgorithm;

	private BitStringNode signatureValue;

	private CertificateKeyData keyData;

	public SignedCertificate2(byte[] data)
	{
		Asn1DecodingStream.Decode(this, data);
	}

	/// <summary>
	/// Returns true only if the signature over the raw signed content bytes verifies and the
	/// decoded subject equals subject by ordinal string comparison. The hash algorithm is taken
	/// from the decoded algorithm identifier.
	/// </summary>
	public bool VerifySignature(string subject)
	{
		using (DiffieHellmanHelper helper = new DiffieHellmanHelper())
		{
			helper.ImportPublicKeyInfo(this.keyData.PublicKey);
			return helper.VerifyData(this.signedContent.Data, this.signatureValue.Content, new Rebex.Security.Cryptography.SignatureParameters
			{
				HashAlgorithm = this.signatureAlgorithm.GetHashAlgorithmId(true)
			}) && this.keyData.Subject == subject;
		}
	}

	Rebex.Security.Cryptography.Asn1.IAsn1Node Rebex.Security.Cryptography.Asn1.IAsn1Node.AddChild(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool constructed, int index)
	{
		// Index is the child's position in the outer sequence: 0 is the signed content, 1 the
		// algorithm and 2 the signature, and any later item gets null.
		int num = index;
		switch (num)
		{
		case 0:
			this.signedContent = new ContentNode();
			return this.signedContent;
		case 1:
			this.signatureAlgorithm = new Rebex.Security.Cryptography.Pkcs.AlgorithmIdentifier();
			return this.signatureAlgorithm;
		case 2:
			this.signatureValue = new BitStringNode();
			return this.signatureValue;
		default:
			return null;
		}
	}

	void Rebex.Security.Cryptography.Asn1.IAsn1Node.WriteTag(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool constructed, int index)
	{
		// Rejects an outer tag that is not a SEQUENCE.
		Asn1DecodingStream.ValidateTagType(Rebex.Security.Cryptography.Asn1.Asn1Type.Sequence, type, constructed);
	}

	void Rebex.Security.Cryptography.Asn1.IAsn1Node.Close2()
	{
		ContentNode content = this.signedContent;
		if (content == null)
		{
			throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(71799));
		}
		if (this.signatureAlgorithm == null)
		{
			throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(71690));
		}
		if (this.signatureValue == null)
		{
			throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(71714));
		}
		// keyData is assigned only here, so PublicKey and VerifySignature depend on the
		// constructor's decode having completed.
		this.keyData = new CertificateKeyData();
		Asn1DecodingStream.Decode(this.keyData, this.signedContent.Data);
	}

	void Rebex.Security.Cryptography.Asn1.IAsn1Node.Accept(DerWriter writer)
	{
		// Writes the three items back in the same order that AddChild reads them.
		writer.WriteSequenceItems(new Rebex.Security.Cryptography.Asn1.IAsn1Node[]
		{
			this.signedContent,
			this.signatureAlgorithm,
			this.signatureValue
		});
	}

	void Rebex.Security.Cryptography.Asn1.IAsn1Node.WriteContent(byte[] buffer, int offset, int count)
	{
	}

	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never), System.ComponentModel.Browsable(false), System.Obsolete("This property has been deprecated and will be removed. Use PublicKey property instead.", true)]
	public Rebex.Security.Cryptography.Pkcs.SubjectPublicKeyInfo LegacyPublicKey
	{
		// Because the Obsolete attribute is set as an error, code that references this property
		// does not compile, and reflective access throws.
		get
		{
			throw new System.NotSupportedException(StringLookup.GetString(69096));
		}
	}

	public Rebex.Security.Cryptography.Pkcs.PublicKeyInfo PublicKey
	{
		get
		{
			return this.keyData.PublicKey;
		}
	}
}
