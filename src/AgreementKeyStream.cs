/*
 * Produces exchange-hash and key-derivation digests through a KeyAgreement object instead of raw
 * shared-secret bytes. It places a length header for the secret between the caller's prefix and
 * suffix. SetPadding shapes that header, and until it is called the header is four zero bytes.
 * Dispose releases both the agreement and the key pair it was built from.
 */
using System;
using Rebex.Security.Cryptography;

internal class AgreementKeyStream : IDerivedTransform
{
	private readonly KeyAgreement agreement;

	private readonly DiffieHellmanHelper keyPair;

	private readonly HashingAlgorithmId algorithm;

	private byte[] secretPrefix;

	public AgreementKeyStream(KeyAgreement agreement, DiffieHellmanHelper keyPair, HashingAlgorithmId algorithm)
	{
		this.agreement = agreement;
		this.keyPair = keyPair;
		this.algorithm = algorithm;
		this.secretPrefix = new byte[0];
	}

	/// <summary>
	/// Builds the header as a four-byte length with only its lowest byte written, followed by extra
	/// zero bytes. A negative padding adds that many zero bytes and counts them in the length; a
	/// non-negative one is subtracted from the length and adds no bytes. Example: SetPadding(32,
	/// -1) gives 00 00 00 21 00, and SetPadding(32, 0) gives 00 00 00 20.
	/// </summary>
	public void SetPadding(int length, int padding)
	{
		if (padding < 0)
		{
			padding = -padding;
			length += padding;
		}
		else
		{
			length -= padding;
			padding = 0;
		}
		this.secretPrefix = new byte[4 + padding];
		this.secretPrefix[3] = (byte)length;
	}

	/// <summary>
	/// Appends the header after the prefix, or uses the header alone when prefix is null. It
	/// returns whatever DeriveKeyMaterial yields for the configured hash with that prefix and the
	/// given suffix.
	/// </summary>
	public override byte[] ComputeHash(byte[] prefix, byte[] suffix)
	{
		byte[] array;
		if (prefix != null)
		{
			array = new byte[prefix.Length + this.secretPrefix.Length];
			Array.Copy(prefix, 0, array, 0, prefix.Length);
			this.secretPrefix.CopyTo(array, prefix.Length);
		}
		else
		{
			array = this.secretPrefix;
		}
		HashRequest request = new HashRequest
		{
			AlgorithmName = StringLookup.GetString(23527),
			Algorithm = this.algorithm,
			Prefix = array,
			Suffix = suffix
		};
		return this.agreement.DeriveKeyMaterial(request);
	}

	/// <summary>
	/// The stream owns the agreement and the key pair, so disposing it releases both.
	/// </summary>
	public override void Dispose()
	{
		this.agreement.Dispose();
		this.keyPair.Dispose();
	}
}
