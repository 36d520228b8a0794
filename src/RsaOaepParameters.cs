/*
 * Holds RSAES-OAEP parameters, built either from a HashSpec for encoding or by the decoder through
 * AddChild. ToEncryptionParameters turns them into EncryptionParameters. Each of the three fields
 * holds one optional tagged item and stays null when that item is absent. A null field stands for
 * the SHA-1 default or for no label. ToEncryptionParameters checks each present item and throws
 * CryptographicException for any it cannot interpret.
 */
#region Using directives

using System;
using System.Linq;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;

#endregion

/// <summary>
/// Represents the ASN <c>RSAES-OAEP-params ::= SEQUENCE {
/// hashAlgorithm [0] HashAlgorithm DEFAULT sha1,
/// maskGenAlgorithm [1] MaskGenAlgorithm DEFAULT mgf1SHA1,
/// pSourceAlgorithm [2] PSourceAlgorithm DEFAULT pSpecifiedEmpty }</c> type.
/// </summary>
/// <exclude />
internal class RsaOaepParameters : Rebex.Security.Cryptography.Asn1.IAsn1Node
{
	/// <summary>
	/// Holds the [0] hashAlgorithm item.
	/// </summary>
	private AlgorithmIdentifier _KeyEncryptionAlgorithm;
	/// <summary>
	/// Holds the [1] maskGenAlgorithm item, whose parameters are a DER-encoded hash
	/// AlgorithmIdentifier.
	/// </summary>
	private AlgorithmIdentifier _KeyDerivationAlgorithm;
	/// <summary>
	/// Holds the [2] pSourceAlgorithm item, whose parameters carry the label.
	/// </summary>
	private AlgorithmIdentifier _Mgf1DigestAlgorithm;

	public RsaOaepParameters ()
	{
	}

	public RsaOaepParameters (HashSpec info)
	{
		if (null == info)
		{
			throw new System.ArgumentNullException (StringLookup.GetString(72878));
		}

		// Only OAEP padding has these parameters, so any other kind throws.
		if (info.Kind != PaddingMode3.Oaep)
		{
			throw new System.InvalidOperationException (StringLookup.GetString(73049));
		}

		var sourceHashAlg = info.HashId;
		// A SecondHashId of None means the mask hash follows the main hash.
		var targetHashAlg = info.SecondHashId;

		//If target hash algorithm is default, then we will use sourceHashAlg
		if (targetHashAlg == HashingAlgorithmId.None)
			targetHashAlg = sourceHashAlg;

		// SHA-1 is the default value and is not encoded
		if (sourceHashAlg != HashingAlgorithmId.SHA1)
		{
			// For example, HashId SHA-256 with SecondHashId None sets both [0] here and [1] below
			// to SHA-256. SHA-1 with None leaves both fields null, and Accept then writes an empty
			// SEQUENCE.
			this._KeyEncryptionAlgorithm = AlgorithmIdentifier.ForHashAlgorithm (sourceHashAlg);
			if (this._KeyEncryptionAlgorithm == null)
			{
				throw new System.InvalidOperationException (StringLookup.GetString(83899));
			}
		}
		
		// SHA-1 is the default value and is not encoded
		if (targetHashAlg != HashingAlgorithmId.SHA1)
		{
			var targetAlg = AlgorithmIdentifier.ForHashAlgorithm (targetHashAlg);
			if (targetAlg == null)
			{
				throw new System.InvalidOperationException (StringLookup.GetString(83899));
			}
			// The MGF identifier uses the same OID string that getDigest requires when decoding.
			// Its parameters are the encoded hash identifier, so getDigest can decode them back.
			this._KeyDerivationAlgorithm = new AlgorithmIdentifier ((ObjectIdentifier)StringLookup.GetString(73074), DerWriter.Encode(targetAlg));
		}
	}
	
	#region IAsn1Node members
	void Rebex.Security.Cryptography.Asn1.IAsn1Node.WriteTag (Rebex.Security.Cryptography.Asn1.Asn1Type expectedTag, bool isConstructed, int identifier)
	{
		Asn1DecodingStream.ValidateTagType(Rebex.Security.Cryptography.Asn1.Asn1Type.Sequence, expectedTag, isConstructed);
	}

	/// <summary>
	/// Each getter reads one field and falls back to its default when the field is null. The
	/// constructor never sets the [2] field, so parameters it builds give a null label.
	/// </summary>
	public EncryptionParameters ToEncryptionParameters ()
	{
		var result = new EncryptionParameters ();
		result.Label = getLabel ();
		result.HashAlgorithm = getSourceDigest ();
		result.MgfHashAlgorithm = getDigest ();
		result.PaddingScheme = EncryptionPaddingScheme.Oaep;
		return result;
	}
	
	private byte[] getLabel ()
	{
		// we have pSourceAlgorithm -- we expect p-Specified:
		if (_Mgf1DigestAlgorithm != null)
		{
			// A pSource with any OID other than the expected one throws rather than being ignored.
			if (_Mgf1DigestAlgorithm.Oid.Value != StringLookup.GetString(72989))
			{
				throw new CryptographicException (StringLookup.GetString(72968) + _Mgf1DigestAlgorithm.Oid + StringLookup.GetString(93060));
			}

			var pSource = _Mgf1DigestAlgorithm.Parameters;
			// Absent or empty parameters, or an empty decoded octet string, all give a null label,
			// the same as when the [2] field is missing.
			if (pSource != null && pSource.Length > 0)
			{
				var result = OctetStringValue.Decode(_Mgf1DigestAlgorithm.Parameters).Content;
				if (result.Length > 0)
				{
					return result;
				}
			}
		}
		return null;
	}

	private HashingAlgorithmId getDigest ()
	{
		// we have keyDerivationAlgorithm -- we expect MGF:
		if (_KeyDerivationAlgorithm != null)
		{
			if (_KeyDerivationAlgorithm.Oid.Value != StringLookup.GetString(73074))
			{
				throw new CryptographicException (StringLookup.GetString(73178) + _KeyDerivationAlgorithm.Oid + StringLookup.GetString(93060));
			}

			var mgf = new AlgorithmIdentifier();
			// The parameters are parsed as a nested AlgorithmIdentifier that names the mask hash.
			Asn1DecodingStream.Decode(mgf, _KeyDerivationAlgorithm.Parameters);
			var result = mgf.GetHashAlgorithmId(false);
			// A hash that cannot be mapped throws instead of falling back to SHA-1.
			if (result == HashingAlgorithmId.None)
			{
				throw new CryptographicException (StringLookup.GetString(73197) + mgf.Oid + StringLookup.GetString(93060));
			}

			return result;
		}

		// we don't have keyDerivationAlgorithm ==> sha1:
		return HashingAlgorithmId.SHA1;
	}

	private HashingAlgorithmId getSourceDigest ()
	{
		if (_KeyEncryptionAlgorithm != null)
		{
			var result = _KeyEncryptionAlgorithm.GetHashAlgorithmId(false);
			if (result == HashingAlgorithmId.None)
			{
				throw new CryptographicException (StringLookup.GetString(73144) + _KeyEncryptionAlgorithm.Oid + StringLookup.GetString(93060));
			}

			return result;
		}

		// No [0] item means the SHA-1 default.
		return HashingAlgorithmId.SHA1;
	}
	

	Rebex.Security.Cryptography.Asn1.IAsn1Node Rebex.Security.Cryptography.Asn1.IAsn1Node.AddChild (Rebex.Security.Cryptography.Asn1.Asn1Type expectedTag, bool isConstructed, int identifier)
	{
		// All three items are context-tagged and optional, so any may be absent; a repeated tag
		// replaces the field set earlier.
		switch (identifier) {
			case 0x00010000:
				_KeyEncryptionAlgorithm = new AlgorithmIdentifier();
				return new TaggedNode(_KeyEncryptionAlgorithm, 0);

			case 0x00010001:
				_KeyDerivationAlgorithm = new AlgorithmIdentifier();
				return new TaggedNode(_KeyDerivationAlgorithm, 1);

			case 0x00010002:
				_Mgf1DigestAlgorithm = new AlgorithmIdentifier();
				return new TaggedNode(_Mgf1DigestAlgorithm, 2);

			default:
				return null;
		}
	}

	void Rebex.Security.Cryptography.Asn1.IAsn1Node.WriteContent (byte[] source, int offset, int length)
	{
	}

	void Rebex.Security.Cryptography.Asn1.IAsn1Node.Close2 ()
	{
	}

	/// <summary>
	/// Only present items are written, in tag order, so defaults stay omitted and decoded input is
	/// written back without the missing items filled in.
	/// </summary>
	void Rebex.Security.Cryptography.Asn1.IAsn1Node.Accept (DerWriter writer)
	{
		var contents = new System.Collections.Generic.List<Rebex.Security.Cryptography.Asn1.IAsn1Node>();

		if (_KeyEncryptionAlgorithm != null)
		{
			contents.Add (new TaggedNode(_KeyEncryptionAlgorithm, 0)); // hashAlgorithm OPTIONAL
		}

		if (_KeyDerivationAlgorithm != null)
		{
			contents.Add (new TaggedNode(_KeyDerivationAlgorithm, 1)); // maskGenAlgorithm OPTIONAL
		}

		if (_Mgf1DigestAlgorithm != null)
		{
			contents.Add (new TaggedNode(_Mgf1DigestAlgorithm, 2)); // pSourceAlgorithm OPTIONAL
		}

		writer.WriteSequenceItems (contents.ToArray());
	}
	#endregion IAsn1Node members
}
