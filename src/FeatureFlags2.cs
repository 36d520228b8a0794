using System;
using System.Reflection;
using System.Security.Cryptography;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;

/// <summary>
/// Crypto helpers and the switches and platform facts the crypto code consults: random data,
/// the FIPS policy, which native providers this machine has, key checks and signature encoding.
/// </summary>
internal static class FeatureFlags2
{
	private static readonly RandomNumberGenerator random = new RNGCryptoServiceProvider();

	private static readonly bool isMono = Type.GetType("Mono.Runtime") != null;

	private static readonly Lazy<bool> aesRestricted = ProbeRestricted(delegate
	{
		new AesCryptoServiceProvider().Dispose();
	});

	private static readonly Lazy<bool> desRc2Restricted = ProbeRestricted(delegate
	{
		using (DES.Create())
		using (RC2.Create())
		{
		}
	});

	#region Random data

	/// <summary>
	/// Returns a new array of the given length filled from the system's cryptographic generator.
	/// </summary>
	internal static byte[] GetRandomBytes(int length)
	{
		byte[] data = new byte[length];
		random.GetBytes(data);
		return data;
	}

	/// <summary>
	/// Like GetRandomBytes, but no byte is zero (for PKCS#1 type 2 padding).
	/// </summary>
	internal static byte[] GetNonZeroRandomBytes(int length)
	{
		byte[] data = new byte[length];
		random.GetNonZeroBytes(data);
		return data;
	}

	/// <summary>
	/// Creates a generator of cryptographically strong random data; the caller owns it.
	/// </summary>
	internal static RandomNumberGenerator CreateRandomGenerator()
	{
		return new RNGCryptoServiceProvider();
	}

	#endregion

	#region Platform

	/// <summary>
	/// True when the system policy allows only FIPS 140 validated algorithms.
	/// </summary>
	internal static bool FipsOnly
	{
		get { return CryptoConfig.AllowOnlyFipsAlgorithms; }
	}

	/// <summary>
	/// True when the code runs on the Mono runtime.
	/// </summary>
	internal static bool IsMono
	{
		get { return isMono; }
	}

	/// <summary>
	/// True when Windows CNG (bcrypt.dll, ncrypt.dll) is there: Windows Vista and later.
	/// </summary>
	internal static bool IsCngAvailable
	{
		get { return CoreUtilities.IsWindowsVistaOrLater; }
	}

	/// <summary>
	/// True when the system AES provider (AesCryptoServiceProvider) cannot be created, so AES
	/// runs on the managed implementation.
	/// </summary>
	internal static bool IsAesRestricted
	{
		get { return aesRestricted.Value; }
	}

	/// <summary>
	/// True when the system DES or RC2 provider cannot be created.
	/// </summary>
	internal static bool IsDesRc2Restricted
	{
		get { return desRc2Restricted.Value; }
	}

	/// <summary>
	/// Whether new CSP key containers go to the machine store rather than the user's; this is the
	/// framework's setting.
	/// </summary>
	internal static bool UseMachineKeyStore
	{
		get { return RSACryptoServiceProvider.UseMachineKeyStore; }
	}

	/// <summary>
	/// True when creating the providers fails because the platform does not offer them.
	/// </summary>
	private static Lazy<bool> ProbeRestricted(Action create)
	{
		return new Lazy<bool>(delegate
		{
			try
			{
				create();
				return false;
			}
			catch (CryptographicException)
			{
				return true;
			}
			catch (PlatformNotSupportedException)
			{
				return true;
			}
			catch (InvalidOperationException)
			{
				return true;
			}
		});
	}

	#endregion

	#region Switches

	// Nothing in this library turns these switches, so each keeps its default.

	internal static bool DsaDisabled
	{
		get { return false; }
	}

	internal static bool ManagedRsaDisabled
	{
		get { return false; }
	}

	internal static bool ManagedKeysDisabled
	{
		get { return false; }
	}

	internal static bool PrivateKeyExportDisabled
	{
		get { return false; }
	}

	internal static bool CustomResolversDisabled
	{
		get { return false; }
	}

	internal static bool IsRestricted
	{
		get { return false; }
	}

	internal static bool CheckCipherStrength
	{
		get { return true; }
	}

	internal static bool UseFallbackProvider
	{
		get { return false; }
	}

	internal static bool ReportExtendedPlatformInfo
	{
		get { return false; }
	}

	/// <summary>
	/// Default of the flag that the session log reports when it differs from it.
	/// </summary>
	internal static bool EnabledByDefault
	{
		get { return false; }
	}

	internal static bool Enabled
	{
		get { return EnabledByDefault; }
	}

	#endregion

	#region Keys and signatures

	/// <summary>
	/// Checks a symmetric key against the legal sizes and brings the IV to one block: a missing
	/// IV is made up of random bytes, a longer one is cut. ECB takes no IV.
	/// </summary>
	internal static void CheckAndTransformKey(ref byte[] key, ref byte[] iv, int keySize, int blockSize, CipherMode mode, KeySizes[] legalKeySizes)
	{
		if (key == null)
			throw new ArgumentNullException("key");
		if (!IsLegalKeySize(key.Length * 8, legalKeySizes))
			throw new CryptographicException();
		key = (byte[])key.Clone();

		if (mode == CipherMode.ECB)
			return;

		int blockLength = blockSize >> 3;
		if (iv == null)
		{
			iv = GetRandomBytes(blockLength);
			return;
		}
		if (iv.Length < blockLength)
			throw new CryptographicException();
		byte[] block = new byte[blockLength];
		Array.Copy(iv, 0, block, 0, blockLength);
		iv = block;
	}

	private static bool IsLegalKeySize(int bits, KeySizes[] legalKeySizes)
	{
		if (legalKeySizes == null)
			return true;
		foreach (KeySizes sizes in legalKeySizes)
		{
			if (bits < sizes.MinSize || bits > sizes.MaxSize)
				continue;
			if (sizes.SkipSize == 0 || (bits - sizes.MinSize) % sizes.SkipSize == 0)
				return true;
		}
		return false;
	}

	/// <summary>
	/// Exception factory for ByteArrayUtilities.ToFixedLength.
	/// </summary>
	internal static Exception CreateCryptographicException(string message)
	{
		return new CryptographicException(message);
	}

	/// <summary>
	/// Turns a raw DSA signature (r || s, equal halves) into its DER form, SEQUENCE { r, s }.
	/// </summary>
	internal static byte[] EncodeSignature(byte[] signature, KeyAlgorithm algorithm)
	{
		if (signature == null)
			throw new ArgumentNullException("signature");
		if (algorithm != KeyAlgorithm.DSA)
			throw new CryptographicException();
		return EcPoint.Decode(signature, signature.Length);
	}

	/// <summary>
	/// Turns a DER DSA signature into raw r || s; each half is as wide as the subgroup order
	/// (20, 28 or 32 bytes), the smallest that holds both values.
	/// </summary>
	internal static byte[] DecodeSignature(byte[] signature, KeyAlgorithm algorithm)
	{
		if (signature == null)
			throw new ArgumentNullException("signature");
		if (algorithm != KeyAlgorithm.DSA)
			throw new CryptographicException();
		EcPoint point = new EcPoint();
		Asn1DecodingStream.Decode(point, signature);
		int half = Math.Max(point.GetXBytes().Length, point.GetYBytes().Length);
		if (half <= 20)
			half = 20;
		else if (half <= 28)
			half = 28;
		else if (half <= 32)
			half = 32;
		return point.ToBytes(half * 2);
	}

	/// <summary>
	/// True when the algorithm holds no private key.
	/// </summary>
	internal static bool IsPublicOnly(AsymmetricAlgorithm algorithm)
	{
		RSACryptoServiceProvider rsaCsp = algorithm as RSACryptoServiceProvider;
		if (rsaCsp != null)
			return rsaCsp.PublicOnly;
		DSACryptoServiceProvider dsaCsp = algorithm as DSACryptoServiceProvider;
		if (dsaCsp != null)
			return dsaCsp.PublicOnly;
		try
		{
			RSA rsa = algorithm as RSA;
			if (rsa != null)
				return !HasRsaPrivateKey(rsa.ExportParameters(true));
			DSA dsa = algorithm as DSA;
			if (dsa != null)
				return !HasDsaPrivateKey(dsa.ExportParameters(true));
		}
		catch (CryptographicException)
		{
			return true;
		}
		return false;
	}

	internal static bool HasRsaPrivateKey(RSAParameters parameters)
	{
		return parameters.D != null;
	}

	internal static bool HasDsaPrivateKey(DSAParameters parameters)
	{
		return parameters.X != null;
	}

	internal static bool HasDiffieHellmanPrivateKey(DiffieHellmanParameters parameters)
	{
		return parameters.X != null;
	}

	/// <summary>
	/// Creates a Diffie-Hellman key from the parameters; without X a new key pair is generated for
	/// P and G.
	/// </summary>
	internal static IKeyAlgorithm CreateDiffieHellmanKey(DiffieHellmanParameters parameters)
	{
		ManagedDiffieHellman key = new ManagedDiffieHellman();
		key.ImportParameters(parameters);
		return key;
	}

	/// <summary>
	/// Called with the assembly of a key object that is used through reflection; nothing reads
	/// the assemblies back, so none is kept.
	/// </summary>
	internal static void RegisterAssembly(Assembly assembly)
	{
	}

	internal static void WriteUInt32BigEndian(uint value, byte[] buffer, int offset)
	{
		ByteArrayUtilities.WriteInt32BigEndian(buffer, offset, (int)value);
	}

	#endregion
}
