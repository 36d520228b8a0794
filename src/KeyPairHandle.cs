/*
 * Computes key material from a native secret agreement between keyHandle and objectBuffer.
 * DeriveKeyMaterial picks one of four derivation routes by matching the request's algorithm name.
 * Each route opens its own secret handle through CreateSecretHandle and disposes it when done. It
 * then gathers the request fields into a ParameterBuffer list and hands the list to Derive. Derive
 * calls the native derive function twice: once to learn the output size, and again to fill a
 * buffer of that size.
 */
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography;

/// <summary>
/// Derives key material from a native secret
/// </summary>
[SecuritySafeCritical]
class KeyPairHandle : KeyAgreement
{
	/// <summary>
	/// The TLS PRF seed (request.Payload) must be exactly this many bytes. A 32-byte seed is
	/// rejected, and a 64-byte seed is accepted.
	/// </summary>
	const int PayloadLength = 64;

	readonly DsaStructures.KeyHandle objectBuffer;
	readonly DsaStructures.KeyHandle keyHandle;
	/// <summary>
	/// Overwritten by every CreateSecretHandle call; the using block of each derivation route
	/// disposes it.
	/// </summary>
	DsaStructures.ProviderSafeHandle secretHandle;
	/// <summary>
	/// Initializes a new instance of the <see cref="KeyPairHandle"/> class.
	/// </summary>
	/// <param name="keyHandle">The key handle.</param>
	/// <param name="objectBuffer">The object buffer.</param>
	public KeyPairHandle(DsaStructures.KeyHandle keyHandle, DsaStructures.KeyHandle objectBuffer)
	{
		this.keyHandle = keyHandle;
		this.objectBuffer = objectBuffer;
	}
	[SecuritySafeCritical]
	void ReleaseBuffer()
	{
		// Only objectBuffer is released here, and only on the disposing path.
		objectBuffer.Dispose();
	}

	internal override void Dispose(bool disposing)
	{
		if (disposing)
		{
			ReleaseBuffer();
		}
		base.Dispose(disposing);
	}

	/// <summary>
	/// Derives key material as requested.
	/// </summary>
	/// <param name="request">The request.</param>
	/// <exception cref="CryptographicException">Thrown when the derivation is not supported</exception>
	/// <returns></returns>
	public override byte[] DeriveKeyMaterial(HashRequest request)
	{
		string name = request.AlgorithmName;
		// A null name, or a name matching none of the four lookups, reaches the
		// CryptographicException below.
		if (name != null)
		{
			if (name == StringLookup.GetString(23527))
				return DeriveHash(request);
			if (name == StringLookup.GetString(60483))
				return DeriveHmac(request);
			if (name == StringLookup.GetString(31583))
				return DeriveTlsPrf(request);
			if (name == StringLookup.GetString(88743))
				return DeriveRaw();
		}
		throw new CryptographicException(StringLookup.GetString(75162));
	}

	byte[] DeriveRaw()
	{
		using (DsaStructures.ProviderSafeHandle handle = CreateSecretHandle())
		{
			// A null list makes Derive pass ParameterList.EmptyInfo, so the secret is requested
			// with no parameters.
			return Derive(null, handle, StringLookup.GetString(88743));
		}
	}
	byte[] DeriveHmac(HashRequest request)
	{
		using (DsaStructures.ProviderSafeHandle handle = CreateSecretHandle())
		{
			List<ParameterBuffer> list = new List<ParameterBuffer>();
			AddAlgorithm(request, list);
			AddPrefix(request, list);
			AddSuffix(request, list);
			// An empty key is skipped just like a null one, so no HMAC key parameter is sent.
			if (request.Key != null && request.Key.Length != 0)
			{
				ParameterBuffer item = new ParameterBuffer(DsaStructures.BlobKind.HmacKey, request.Key);
				list.Add(item);
			}
			return Derive(list, handle, StringLookup.GetString(60483));
		}
	}
	byte[] DeriveTlsPrf(HashRequest request)
	{
		// The label (Data) and the 64-byte seed (Payload) are checked before any native secret is
		// created, so bad input never opens a handle.
		if (request.Data == null || request.Data.Length == 0)
			throw new CryptographicException(StringLookup.GetString(75189));
		if (request.Payload == null || request.Payload.Length != PayloadLength)
			throw new CryptographicException(StringLookup.GetString(75173));

		using (DsaStructures.ProviderSafeHandle handle = CreateSecretHandle())
		{
			List<ParameterBuffer> list = new List<ParameterBuffer>();
			ParameterBuffer item1 = new ParameterBuffer(DsaStructures.BlobKind.TlsPrfLabel, request.Data);
			ParameterBuffer item2 = new ParameterBuffer(DsaStructures.BlobKind.TlsPrfSeed, request.Payload);
			list.AddRange(new ParameterBuffer[] { item1, item2 });
			// An Offset of zero adds no protocol parameter.
			if (request.Offset != 0)
			{
				ParameterBuffer item = new ParameterBuffer(DsaStructures.BlobKind.TlsPrfProtocol, (object)request.Offset);
				list.Add(item);
			}
			AddAlgorithm(request, list);
			return Derive(list, handle, StringLookup.GetString(31583));
		}
	}
	private static byte[] Derive(List<ParameterBuffer> list1, DsaStructures.ProviderSafeHandle handle, string funcName)
	{
		using (ParameterList parameters = list1 == null ? (ParameterList) null : new ParameterList(list1))
		{
			DsaStructures.BlobParameters input = parameters != null ? parameters.BuildArray() : ParameterList.EmptyInfo;

			uint outputLength2;
			// First pass: a null output buffer with length 0 makes the native call report only the
			// required size in outputLength2.
			uint nCryptStatusCode = DsaStructures.DeriveKey(handle, funcName, ref input, (byte[]) null, 0U, out outputLength2, 0U);
			Check(nCryptStatusCode);

			byte[] output2 = new byte[(long) outputLength2];
			// Second pass: the same input with a buffer of the reported size. outputLength2 is
			// updated again, but the returned array keeps its first-pass size.
			nCryptStatusCode = DsaStructures.DeriveKey(handle, funcName, ref input, output2, outputLength2, out outputLength2, 0U);
			Check(nCryptStatusCode);
			return output2;
		}
	}

	byte[] DeriveHash(HashRequest request)
	{
		using (DsaStructures.ProviderSafeHandle handle = CreateSecretHandle())
		{
			List<ParameterBuffer> list1 = new List<ParameterBuffer>();
			AddAlgorithm(request, list1);
			AddPrefix(request, list1);
			AddSuffix(request, list1);
			return Derive(list1, handle, StringLookup.GetString(23527));
		}
	}
	static void AddSuffix(HashRequest request, List<ParameterBuffer> list)
	{
		if ((request.Suffix != null) && (request.Suffix.Length > 0))
		{
			ParameterBuffer item = new ParameterBuffer(DsaStructures.BlobKind.SecretAppend, request.Suffix);
			list.Add(item);
		}
	}
	static void AddPrefix(HashRequest request, List<ParameterBuffer> list)
	{
		if ((request.Prefix != null) && (request.Prefix.Length > 0))
		{
			ParameterBuffer item = new ParameterBuffer(DsaStructures.BlobKind.SecretPrepend, request.Prefix);
			list.Add(item);
		}
	}
	static void AddAlgorithm(HashRequest request, List<ParameterBuffer> list)
	{
		// A zero Algorithm value adds no hash parameter; otherwise the enum's ToString text is
		// sent as the algorithm name.
		if (request.Algorithm != 0)
		{
			ParameterBuffer item = new ParameterBuffer(DsaStructures.BlobKind.HashAlgorithm, request.Algorithm.ToString());
			list.Add(item);
		}
	}
	static void Check(uint status)
	{
		DsaStructures.ThrowOnError(status);
	}
	DsaStructures.ProviderSafeHandle CreateSecretHandle()
	{
		// The new handle is stored in the secretHandle field and also returned, so the caller's
		// using block disposes the same object the field refers to.
		uint ret = DsaStructures.CreateSecret(this.keyHandle, objectBuffer, out secretHandle, 0u);
		Check(ret);
		return secretHandle;
	}
}
