#region Using directives

using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;

#endregion Using directives

/// <summary>
/// Represents the ASN <c>KeyAgreeRecipientInfo ::= SEQUENCE {
/// version CMSVersion,  -- always set to 3
/// originator [0] EXPLICIT OriginatorIdentifierOrKey,
/// ukm [1] EXPLICIT UserKeyingMaterial OPTIONAL,
/// keyEncryptionAlgorithm KeyEncryptionAlgorithmIdentifier,
/// recipientEncryptionKeys RecipientEncryptedKeys }</c> type.
/// </summary>
/// <remarks>It implements <see cref="IAsn1Node"/> interface and its properties are set
/// upon decoding of the <see cref="IAsn1Node"/> instance.</remarks>
/// <exclude />
internal class KeyAgreeRecipientInfo: RecipientInfo, Rebex.Security.Cryptography.Asn1.IAsn1Node
{
	private IntegerValue _version;
	private SubjectIdentifierNode _originator;
	private SubjectIdentifier _publicKeyIdentifier;
	private OctetStringValue _ukm;
	private AlgorithmIdentifier _keyEncryptionAlgorithm;
	private AlgorithmIdentifier _keyWrapAlgorithm;
	private RecipientEncryptedKeyCollection _recipientCollection;
	private RecipientEncryptedKey _encryptedKeyData;
	private CertificateChain _recipientChain;
	private byte[] _keyEncData;

	/// <exclude />
	internal KeyAgreeRecipientInfo()
	{
	}

	/// <exclude />
	internal override RecipientInfo Clone()
	{
		// A shallow copy: the decoded nodes are shared with the original, and the lazily built
		// _keyWrapAlgorithm and _keyEncData caches are not carried over.
		KeyAgreeRecipientInfo result = new KeyAgreeRecipientInfo();
		result._version = _version;
		result._originator = _originator;
		result._publicKeyIdentifier = _publicKeyIdentifier;
		result._ukm = _ukm;
		result._keyEncryptionAlgorithm = _keyEncryptionAlgorithm;
		result._recipientCollection = _recipientCollection;
		result._encryptedKeyData = _encryptedKeyData;
		result._recipientChain = _recipientChain;
		return result;
	}

	/// <exclude />
	internal override int Version
	{
		get
		{
			// Throws if the node was never decoded, since _version is only set while reading.
			return _version.ToInt32();
		}
	}

	/// <summary>
	/// Identification of the originator public key.
	/// </summary>
	/// <returns>
	/// The <see cref="SubjectIdentifier"/> object containing identification of the 
	/// originator public key.
	/// </returns>
	public SubjectIdentifier OriginatorId
	{
		get
		{
			return _publicKeyIdentifier;
		}
	}

	/// <summary>
	/// Sender specific identifier of the recipient's certificate.
	/// </summary>
	public override SubjectIdentifier Identifier
	{
		get
		{
			// Reflects the entry picked by FindCertificates; before that call it is null until
			// set, so this throws.
			return _encryptedKeyData.RecipientIdentifier;
		}
	}
	/// <summary>
	/// Gets the <see cref="AlgorithmIdentifier"/> object that is to be used to encrypt the content-encryption key.
	/// </summary>
	/// <value>
	/// <see cref="AlgorithmIdentifier"/> specifying the key-encryption algorithm.
	/// </value>
	/// <exclude />
	public override AlgorithmIdentifier EncryptionAlgorithm 
	{
		get
		{
			if (null == _keyEncryptionAlgorithm)
			{
				return null;
			}
			if (null == _keyWrapAlgorithm)
			{
				// A copy is handed out so callers cannot alter the decoded algorithm that Accept
				// writes back.
				_keyWrapAlgorithm = _keyEncryptionAlgorithm.Copy();
			}

			return _keyWrapAlgorithm;
		}
	}
	/// <summary>
	/// Gets the encrypted content-encryption key.
	/// </summary>
	/// <value>
	/// Array of bytes.
	/// </value>
	/// <exclude />
	public override byte[] EncryptedKey
	{
		get
		{
			if (null == _keyEncData)
			{
				// Cloned once and cached; callers all receive the same cached array afterwards.
				_keyEncData = (byte[])_encryptedKeyData.EncryptedKeyBytes.Clone();
			}
			return _keyEncData; 
		}
	}

	/// <exclude />
	internal override void FindCertificates(CertificateStore recipientCertificates, ICertificateFinder mFinder)
	{
		// The first entry with a private-key certificate wins at once; otherwise the first entry
		// with any chain, otherwise the first entry at all, so a recipient is still chosen even
		// when no certificate is found.
		RecipientEncryptedKey bestMatch = null;
		CertificateChain bestChain = null;

		// Find the best matching certificate
		foreach (RecipientEncryptedKey rek in _recipientCollection) {
			// Try to locate the recipient's certificate
			CertificateChain tempChain = rek.RecipientIdentifier.FindCertificateChain(recipientCertificates, mFinder);
			if (tempChain != null && tempChain.Count > 0) {
				Certificate c = tempChain[0];
				if (c.HasPrivateKey()) {
					// we prefer certificates with private key to the ones without
					bestMatch = rek;
					bestChain = tempChain;
					break;
				} else if (bestChain == null) {
					// but let us not discard a good lead
					bestMatch = rek;
					bestChain = tempChain;
				}
			} else {
				if (bestMatch == null)
				{
					bestMatch = rek;
				}
			}
		}
		
		if (null == bestMatch)
		{
			// Reached only when the recipient collection is empty.
			throw new CryptographicException (StringLookup.GetString(72811));
		}
		
		_encryptedKeyData = bestMatch;
		// May be null when no entry had a chain; Certificate and CertificateChain then return
		// null.
		_recipientChain = bestChain;
	}

	/// <exclude />
	internal override bool IsTrusted
	{
		get
		{
			return false;
		}
	}

	/// <exclude />
	internal override bool CanEncrypt(bool pdf)
	{
		// Key agreement is only handled for decryption here; encryption is not produced by this
		// class.
		return false;
	}
	/// <exclude />
	internal override byte[] Encrypt(bool pdf)
	{
		return null;
	}

	/// <summary>
	/// Gets certificate used to decrypt the content-encryption key.
	/// </summary>
	/// <value>
	/// <see cref="Certificate"/> object.
	/// </value>
	/// <exclude/>
	public override Certificate Certificate {
		get
		{
			if (null == _recipientChain)
			{
				return null;
			}
			if (_recipientChain.Count == 0)
			{
				return null;
			}
			return _recipientChain[0];
		}
	}

	/// <summary>
	/// Gets certificate chain used to decrypt the content-encryption key.
	/// </summary>
	/// <value>
	/// <see cref="CertificateChain"/> object.
	/// </value>
	/// <exclude/>
	public override CertificateChain CertificateChain
	{
		get
		{
			if (null == _recipientChain)
			{
				return null;
			}
			if (_recipientChain.Count == 0)
			{
				return null;
			}
			return _recipientChain;
		}
	}

	internal override bool HasKeyUsage()
	{
		Certificate recipientCert = Certificate;
		Certificate cert = recipientCert;
		if (cert == null)
		{
			// With no known certificate the key-usage check does not reject the recipient.
			return true;
		}
		return (cert.GetKeyUsage() & KeyUses.KeyAgreement) != 0;
	}

	#region IAsn1Node members
	void Rebex.Security.Cryptography.Asn1.IAsn1Node.WriteTag (Rebex.Security.Cryptography.Asn1.Asn1Type expectedTag, bool isConstructed, int identifier)
	{
		Asn1DecodingStream.ValidateTagType(Rebex.Security.Cryptography.Asn1.Asn1Type.Tagged, expectedTag, isConstructed);
	}

	Rebex.Security.Cryptography.Asn1.IAsn1Node Rebex.Security.Cryptography.Asn1.IAsn1Node.AddChild (Rebex.Security.Cryptography.Asn1.Asn1Type expectedTag, bool isConstructed, int identifier)
	{
		switch (identifier)
		{
			case 0x0000:
				_version = new IntegerValue();
				return _version;
			
			// Tagged [0] and [1] arrive as 0x00010000 + n; untagged items use their position among
			// untagged fields, so algorithm is 1 and keys are 2.
			case 0x00010000:
				_originator = new SubjectIdentifierNode();
				return new TaggedNode(_originator, 0);
			
			case 0x00010001:
				_ukm = new OctetStringValue();
				return new TaggedNode(_ukm, 1);
			
			case 0x0001:
				_keyEncryptionAlgorithm  = new AlgorithmIdentifier();
				return _keyEncryptionAlgorithm;
			
			case 0x0002:
				_recipientCollection = new RecipientEncryptedKeyCollection();
				return _recipientCollection;

			default:
				return null;
		}
	}

	void Rebex.Security.Cryptography.Asn1.IAsn1Node.WriteContent (byte[] source, int offset, int length)
	{
	}

	void Rebex.Security.Cryptography.Asn1.IAsn1Node.Close2 ()
	{
		// originator, keyEncryptionAlgorithm and recipientEncryptedKeys are mandatory; ukm may be
		// absent.
		if (null == _originator)
		{
			throw new CryptographicException (StringLookup.GetString(72709));
		}
		if (null == _keyEncryptionAlgorithm)
		{
			throw new CryptographicException (StringLookup.GetString(70538));
		}
		if (null == _recipientCollection)
		{
			throw new CryptographicException (StringLookup.GetString(72926));
		}

		// Get originator identifier.
		_publicKeyIdentifier = _originator.ToSubjectIdentifier();
	}

	void Rebex.Security.Cryptography.Asn1.IAsn1Node.Accept (DerWriter writer)
	{
		List<IAsn1Node> contents = new List<IAsn1Node>();

		contents.Add(_version);
		
		// Fields are written in schema order; _originator must be non-null, which Close2 enforced
		// when decoding.
		contents.Add(new TaggedNode(_originator, 0));

		if (null != _ukm)
		{
			contents.Add(new TaggedNode(_ukm, 1));
		}

		contents.Add(_keyEncryptionAlgorithm);
		
		// RecipientEncryptedKeys ::= SEQUENCE OF RecipientEncryptedKey
		contents.Add (_recipientCollection);
		
		writer.WriteConstructed (Rebex.Security.Cryptography.Asn1.Asn1Type.Sequence, contents);
	}
	#endregion IAsn1Node members
}
