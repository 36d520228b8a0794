/*
 * Holds a padding kind, two hash ids and a key for an asymmetric padding scheme as read-only
 * values. The constructor validates them, so an instance that exists has passed the FipsOnly and
 * hash id checks.
 */
using System.Security.Cryptography;
using Rebex.Security.Cryptography;

internal class HashSpec: IAvailability
{
	readonly PaddingMode3 _kind;
	readonly byte[] _key;
	readonly HashingAlgorithmId _hashId, _secondHashId;
	/// <summary>
	/// Pkcs1 with default ids and an empty key; Pkcs1 skips the OAEP hash check in Validate.
	/// </summary>
	internal static readonly HashSpec Empty =
		new HashSpec(PaddingMode3.Pkcs1, default(HashingAlgorithmId), default(HashingAlgorithmId), null);


	public PaddingMode3 Kind
	{
		get { return _kind; }
	}

	
	public HashingAlgorithmId HashId
	{
		get { return _hashId; }
	}
	
	
	public HashingAlgorithmId SecondHashId
	{
		get { return _secondHashId; }
	}


	public bool UsesDistinctHashes
	{
		// True only for OAEP with two different ids; other kinds ignore SecondHashId here.
		get { return _kind == PaddingMode3.Oaep && !(_hashId == _secondHashId); }
	}
	
	
	public bool RequiresManaged
	{
		get { return this.UsesDistinctHashes || _hashId == HashingAlgorithmId.SHA224; }
	}
	
	
	public byte[] Key
	{
		get { return _key; }
	}
	
	
	public HashSpec(PaddingMode3 kind,
		HashingAlgorithmId hashId, HashingAlgorithmId secondHashId, byte[] key)
	{
		_kind = kind;
		_hashId = hashId;
		_secondHashId = secondHashId;
		// A null key is stored as an empty array, so Key never returns null.
		_key = key ?? new byte[0];

		this.Validate();
	}


	void Validate()
	{
		if (this.RequiresManaged && FeatureFlags2.FipsOnly)
		{
			string detail = this.UsesDistinctHashes ? StringLookup.GetString(79357) : StringLookup.GetString(79322);
			throw new CryptographicException(StringLookup.GetString(86362) + detail + StringLookup.GetString(79330));
		}

		// Both ids go through ValidateAlgorithm without the flag, so under FipsOnly SHA224 and the
		// MD ids are rejected.
		if (Kind == PaddingMode3.Oaep)
		{
			HashComputer2.ValidateAlgorithm(HashId, false);
			HashComputer2.ValidateAlgorithm(SecondHashId, false);
		}
	}
}
