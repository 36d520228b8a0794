/*
 * Describes a signature's hash, digest hash, padding scheme and output length as read-only values.
 * The constructor validates them against the FipsOnly rules and HashComputer2.ValidateAlgorithm.
 */
using System.Security.Cryptography;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;

internal class SignatureSpec: IAvailability
{
	SignatureHashAlgorithm _signatureHash, _digestHash;
	SignaturePaddingScheme _keyType;
	int _outputLength;


	public SignatureSpec(SignatureHashAlgorithm signatureHash, SignatureHashAlgorithm digestHash,
		SignaturePaddingScheme keyType, int outputLength)
	{
		SignatureHash = signatureHash;
		DigestHash = digestHash;
		KeyType = keyType;
		OutputLength = outputLength;
		Validate();
	}
	
	
	public SignatureHashAlgorithm SignatureHash
	{
		get { return _signatureHash; }
		private set { _signatureHash = value; }
	}

	
	public SignatureHashAlgorithm DigestHash
	{
		get { return _digestHash; }
		private set { _digestHash = value; }
	}


	bool UsesDistinctHashes
	{
		// Only Pss can pair two hashes; under other schemes DigestHash does not affect this.
		get { return (this.KeyType == SignaturePaddingScheme.Pss && !(this.SignatureHash == this.DigestHash)); }
	}
	
	
	public bool RequiresManaged
	{
		get { return (this.UsesDistinctHashes || SignatureHash == SignatureHashAlgorithm.SHA224); }
	}
	
	public SignaturePaddingScheme KeyType
	{
		get { return _keyType; }
		private set { _keyType = value; }
	}
	
	
	public int OutputLength
	{
		get { return _outputLength; }
		private set { _outputLength = value; }
	}
	

	public static SignatureSpec Create(SignatureHashAlgorithm signatureHash,
		AsymmetricKeyAlgorithmId keyAlgorithm)
	{
		// Only RSA gets Pkcs1; Create never yields Pss, so the Unsupported digest hash is never
		// validated.
		var ret = new SignatureSpec(
			signatureHash,
			SignatureHashAlgorithm.Unsupported,
			keyAlgorithm == AsymmetricKeyAlgorithmId.RSA ? SignaturePaddingScheme.Pkcs1 : SignaturePaddingScheme.Default,
			0);

		return ret;
	}
	
	
	void Validate()
	{
		if (RequiresManaged && FeatureFlags2.FipsOnly)
		{
			string detail = this.UsesDistinctHashes ? StringLookup.GetString(79357) : StringLookup.GetString(79322);
			throw new CryptographicException(StringLookup.GetString(79285) + detail + StringLookup.GetString(79330));
		}

		// MD5SHA1 under Pkcs1 is accepted here, before any ToHashAlgorithmId conversion or hash
		// check.
		if (this.KeyType == SignaturePaddingScheme.Pkcs1 && this.SignatureHash == SignatureHashAlgorithm.MD5SHA1)
			return;

		HashComputer2.ValidateAlgorithm(AlgorithmNames.ToHashAlgorithmId(this.SignatureHash), false);

		// The digest hash is checked only for Pss, matching UsesDistinctHashes.
		if (this.KeyType == SignaturePaddingScheme.Pss)
			HashComputer2.ValidateAlgorithm(AlgorithmNames.ToHashAlgorithmId(this.DigestHash), false);
	}
}
