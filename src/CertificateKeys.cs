/*
 * Opens a certificate's private key and pairs it with the public key decoded from the certificate
 * in a KeyFallbackWrapper inside a DiffieHellmanHelper. Depending on
 * FeatureFlags.UseKeyContainers, opening starts either from the provider recorded on the
 * certificate or from the Windows certificate's PrivateKey, and each route has later fallbacks.
 * Importing writes a private key into a newly named container and records that container on the
 * certificate. Exporting attaches provider parameters to a copy of the certificate in a temporary
 * store and returns bytes computed with a password.
 */
using System;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography.Pkcs;

internal static class CertificateKeys
{
	private const int NteSilentContext = -2146893790;

	/// <summary>
	/// errorCode starts at 0, and only the CryptoAPI branch or the generic opener at the end can
	/// change it. silent and throwOnError pass straight to whichever opener runs.
	/// </summary>
	[SecuritySafeCritical]
	private static CryptoKeyBase OpenKey(Certificate certificate, bool silent, bool throwOnError, out int errorCode)
	{
		errorCode = 0;
		CryptoKeyBase key = null;
		CspParameters parameters = CertificateKeyBase.ReadCspParameters(certificate, false);
		if (parameters != null)
		{
			// Provider type 0 is a CNG key storage provider, opened through CspKey; types 1, 2, 12
			// and 13 are CryptoAPI providers, opened through CngKeyHandle.
			switch (parameters.ProviderType)
			{
				case 0:
					key = CspKey.OpenKeyContainer(parameters, silent, throwOnError);
					break;
				case 1:
				case 2:
				case 12:
				case 13:
					key = CngKeyHandle.Open(parameters, certificate.KeyAlgorithm, silent, throwOnError, out errorCode);
					// For these two provider names a failed CryptoAPI open retries through the
					// certificate's own private key.
					if (key == null
						&& (parameters.ProviderName.Equals(StringLookup.GetString(85505), StringComparison.Ordinal)
							|| parameters.ProviderName.Equals(StringLookup.GetString(85726), StringComparison.Ordinal)))
					{
						key = OpenFromX509Certificate(certificate, throwOnError);
					}
					break;
			}
		}
		// Missing CSP parameters, an unlisted provider type and a failed open all reach the
		// generic opener. Its error code replaces any code set above.
		if (key != null)
		{
			return key;
		}
		return CertificateKeyBase.OpenPrivateKey(certificate, silent, throwOnError, out errorCode);
	}

	/// <summary>
	/// SecurityException and CryptographicException from the PrivateKey attempt are swallowed, so
	/// the key-container attempt can still run.
	/// </summary>
	private static CryptoKeyBase OpenFromX509Certificate(Certificate certificate, bool throwOnError)
	{
		try
		{
			X509Certificate2 x509 = certificate.WindowsCertificate;
			if (x509.HasPrivateKey)
			{
				AsymmetricAlgorithm privateKey;
				switch (certificate.KeyAlgorithm)
				{
					case KeyAlgorithm.RSA:
					case KeyAlgorithm.DSA:
					case KeyAlgorithm.ECDsa:
						privateKey = x509.PrivateKey;
						break;
					default:
						privateKey = null;
						break;
				}
				if (privateKey == null)
				{
					// This exception is thrown inside the try, so the CryptographicException
					// handler below catches it and control moves on to the key-container step.
					// Without throwOnError, null returns at once and that step is skipped.
					if (throwOnError)
					{
						throw new CryptographicException(StringLookup.GetString(85754));
					}
					return null;
				}
				CryptoKeyBase key = AsymmetricKeyAdapter.Create(privateKey, false);
				if (key != null)
				{
					return key;
				}
			}
		}
		catch (SecurityException)
		{
		}
		catch (CryptographicException)
		{
		}
		// The container is tried only when CoreUtilities.HasRuntimeType holds and the certificate
		// reports a key container.
		if (CoreUtilities.HasRuntimeType && certificate.HasKeyContainer)
		{
			CryptoKeyBase key = OpenFromKeyContainer(certificate);
			if (key != null)
			{
				return key;
			}
		}
		if (throwOnError)
		{
			throw new CryptographicException(StringLookup.GetString(85685));
		}
		return null;
	}

	/// <summary>
	/// Handles DSA and RSA only, opening the named container with otherwise default provider
	/// settings. Other algorithms give null.
	/// </summary>
	private static CryptoKeyBase OpenFromKeyContainer(Certificate certificate)
	{
		CspParameters parameters = new CspParameters();
		parameters.KeyContainerName = certificate.GetKeyContainerName();
		const BindingFlags fieldFlags = BindingFlags.GetField | BindingFlags.NonPublic | BindingFlags.Instance;
		switch (certificate.KeyAlgorithm)
		{
			case KeyAlgorithm.DSA:
			{
				DSACryptoServiceProvider dsa = new DSACryptoServiceProvider(parameters);
				// Reads a non-public instance field by reflection. Only a boolean true counts as a
				// private key; null or any other value does not.
				object hasPrivateKey = dsa.GetType().InvokeMember(StringLookup.GetString(85825), fieldFlags, null, dsa, null);
				if (hasPrivateKey is bool && (bool)hasPrivateKey)
				{
					return new RsaDsaKeyAlgorithm(dsa, true);
				}
				// With persistence off, Clear drops the key from the named container instead of
				// keeping it.
				dsa.PersistKeyInCsp = false;
				dsa.Clear();
				break;
			}
			case KeyAlgorithm.RSA:
			{
				RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(parameters);
				object hasPrivateKey = rsa.GetType().InvokeMember(StringLookup.GetString(85825), fieldFlags, null, rsa, null);
				if (hasPrivateKey is bool && (bool)hasPrivateKey)
				{
					return new RsaDsaKeyAlgorithm(rsa, true);
				}
				rsa.PersistKeyInCsp = false;
				rsa.Clear();
				break;
			}
		}
		return null;
	}

	public static DiffieHellmanHelper CreateKey(Certificate certificate, bool silent, bool throwOnError)
	{
		bool requiresInteraction;
		return CreateKeyWithStatus(certificate, silent, throwOnError, out requiresInteraction);
	}

	/// <summary>
	/// requiresInteraction can become true only on the OpenKey path, and only for the
	/// NteSilentContext code. A key that cannot be opened throws or yields null, according to
	/// throwOnError.
	/// </summary>
	public static DiffieHellmanHelper CreateKeyWithStatus(Certificate certificate, bool silent, bool throwOnError, out bool requiresInteraction)
	{
		requiresInteraction = false;
		CryptoKeyBase privateKey;
		if (FeatureFlags.UseKeyContainers)
		{
			int errorCode;
			privateKey = OpenKey(certificate, silent, throwOnError, out errorCode);
			requiresInteraction = errorCode == NteSilentContext;
		}
		else
		{
			privateKey = OpenFromX509Certificate(certificate, throwOnError);
		}
		if (privateKey == null)
		{
			if (throwOnError)
			{
				throw new CryptographicException(StringLookup.GetString(85879));
			}
			return null;
		}
		IKeyAlgorithm publicKey = LoadCertificatePublicKey(certificate);
		KeyFallbackWrapper wrapper = new KeyFallbackWrapper(publicKey, privateKey);
		return new DiffieHellmanHelper(wrapper, false, true);
	}

	/// <summary>
	/// The result is public-only: the wrapper's Sign, Decrypt and private-key export throw because
	/// its private key is null.
	/// </summary>
	public static DiffieHellmanHelper CreateCertificateKey(Certificate certificate)
	{
		IKeyAlgorithm publicKey = LoadCertificatePublicKey(certificate);
		KeyFallbackWrapper wrapper = new KeyFallbackWrapper(publicKey, null);
		return new DiffieHellmanHelper(wrapper, true, true);
	}

	private static IKeyAlgorithm LoadCertificatePublicKey(Certificate certificate)
	{
		PublicKeyInfo keyInfo = certificate.GetPublicKeyInfo();
		string algorithmName = keyInfo.GetSignatureAlgorithmName();
		IKeyFactory factory = KeyProvider.LoadKeyOrThrow(algorithmName);
		return factory.CreatePublicKey(keyInfo);
	}

	/// <summary>
	/// Each call makes a GUID-named container, and unsupported algorithms throw before any is made.
	/// For ECDsa, machineKey sets ProviderKind to Machine rather than IsMachineKey, and the CspKey
	/// is disposed once its parameters are read.
	/// </summary>
	public static void ImportPrivateKey(Certificate certificate, PrivateKeyInfo privateKey, bool machineKey)
	{
		string containerName = Guid.NewGuid().ToString();
		CspParameters parameters;
		switch (certificate.KeyAlgorithm)
		{
			case KeyAlgorithm.RSA:
			case KeyAlgorithm.DSA:
				parameters = AsymmetricKeyAdapter.BuildCspParameters(privateKey, containerName, machineKey);
				break;
			case KeyAlgorithm.ECDsa:
			{
				KeyContainerOptions options = new KeyContainerOptions(containerName);
				if (machineKey)
				{
					options.ProviderKind = SshKeyKind.Machine;
				}
				using (CspKey key = CspKey.FromPrivateKey(privateKey, options))
				{
					parameters = key.GetCspParameters();
				}
				break;
			}
			default:
				throw new CryptographicException(StringLookup.GetString(85784));
		}
		if (parameters == null)
		{
			throw new CryptographicException(StringLookup.GetString(85977));
		}
		CertificateKeyBase.SetKeyProviderInfo(certificate, parameters);
	}

	public static byte[] ExportWithCsp(Certificate certificate, CspParameters parameters, string password)
	{
		// Uses a copy decoded from the encoded data, so the caller's certificate keeps its own
		// provider info.
		using (Certificate copy = new Certificate(certificate.GetEncodedData()))
		{
			CertificateKeyBase.SetKeyProviderInfo(copy, parameters);
			using (CertificateStore store = new CertificateStore())
			{
				store.Add(copy);
				return store.ComputeHash(password);
			}
		}
	}

	public static byte[] ExportWithPrivateKey(Certificate certificate, PrivateKeyInfo privateKey, string password)
	{
		CspParameters parameters = null;
		string containerName = certificate.GetExportContainerName();
		try
		{
			switch (certificate.KeyAlgorithm)
			{
				case KeyAlgorithm.RSA:
				case KeyAlgorithm.DSA:
					parameters = AsymmetricKeyAdapter.BuildCspParameters(privateKey, containerName, FeatureFlags2.UseMachineKeyStore);
					break;
				case KeyAlgorithm.ECDsa:
					using (CspKey key = CspKey.FromPrivateKey(privateKey, new KeyContainerOptions(containerName)))
					{
						parameters = key.GetCspParameters();
					}
					break;
				default:
					throw new CryptographicException(StringLookup.GetString(86013) + certificate.KeyAlgorithm + StringLookup.GetString(85912));
			}
			if (parameters == null)
			{
				throw new CryptographicException(StringLookup.GetString(94218));
			}
			return ExportWithCsp(certificate, parameters, password);
		}
		finally
		{
			// Runs for any parameters that were built, whether the export succeeded or threw. If
			// building itself threw, parameters is still null and this step is skipped.
			if (parameters != null)
			{
				CertificateKeyBase.EnsureKeyContainer(parameters, true);
			}
		}
	}
}
