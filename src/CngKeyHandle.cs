using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// Certificate private key kept in a CryptoAPI key container (a legacy provider such as the RSA
/// or DSS providers). The key is opened through the framework's CSP classes from the container
/// the certificate names, and the provider handle obtained for the certificate is released with
/// it when owned.
/// </summary>
internal sealed class CngKeyHandle : CertificateKeyBase
{
	private readonly IntPtr provider;
	private readonly bool ownsHandle;
	private readonly KeyAlgorithm keyAlgorithm;
	private readonly int keySpec;
	private RsaDsaKeyAlgorithm key;

	public CngKeyHandle(IntPtr provider, Func<CspParameters> keyContainer, KeyAlgorithm keyAlgorithm, int keySpec, bool ownsHandle)
		: base(keyContainer)
	{
		this.provider = provider;
		this.keyAlgorithm = keyAlgorithm;
		this.keySpec = keySpec;
		this.ownsHandle = ownsHandle;
	}

	/// <summary>
	/// Opens the key in the container the parameters name. Returns null when it cannot be opened
	/// and throwOnError is not set; errorCode then holds the failure's HRESULT.
	/// </summary>
	public static CngKeyHandle Open(CspParameters parameters, KeyAlgorithm keyAlgorithm, bool silent, bool throwOnError, out int errorCode)
	{
		errorCode = 0;
		CspParameters container = new CspParameters(parameters.ProviderType, parameters.ProviderName, parameters.KeyContainerName);
		container.KeyNumber = parameters.KeyNumber;
		container.Flags = parameters.Flags | CspProviderFlags.UseExistingKey;
		if (silent)
			container.Flags |= CspProviderFlags.NoPrompt;

		CngKeyHandle handle = new CngKeyHandle(IntPtr.Zero, delegate { return container; }, keyAlgorithm, parameters.KeyNumber, false);
		try
		{
			handle.GetKey();
			return handle;
		}
		catch (CryptographicException ex)
		{
			handle.Dispose();
			errorCode = Marshal.GetHRForException(ex);
			if (throwOnError)
				throw;
			return null;
		}
	}

	private RsaDsaKeyAlgorithm GetKey()
	{
		ThrowIfDisposed();
		if (this.key != null)
			return this.key;

		CspParameters parameters = GetCspParameters();
		if (parameters == null)
			throw new CryptographicException();
		parameters.KeyNumber = this.keySpec;
		parameters.Flags |= CspProviderFlags.UseExistingKey;

		AsymmetricAlgorithm algorithm;
		switch (this.keyAlgorithm)
		{
			case KeyAlgorithm.RSA:
				algorithm = new RSACryptoServiceProvider(parameters);
				break;
			case KeyAlgorithm.DSA:
				algorithm = new DSACryptoServiceProvider(parameters);
				break;
			default:
				throw new CryptographicException();
		}

		this.key = RsaDsaKeyAlgorithm.Create2(algorithm, true);
		return this.key;
	}

	public override PrivateKeyInfo GetPrivateKeyInfo(bool allowExport)
	{
		return GetKey().GetPrivateKeyInfo(allowExport);
	}

	public override bool CanHandleSignature(SignatureSpec spec)
	{
		return GetKey().CanHandleSignature(spec);
	}

	public override byte[] Sign(byte[] hash, SignatureSpec spec)
	{
		return GetKey().Sign(hash, spec);
	}

	public override bool CanHandleRequest(HashSpec spec)
	{
		return GetKey().CanHandleRequest(spec);
	}

	public override byte[] Decrypt(byte[] data, HashSpec spec)
	{
		return GetKey().Decrypt(data, spec);
	}

	[SecuritySafeCritical]
	protected override void ReleaseNativeHandles()
	{
		if (this.key != null)
		{
			this.key.Dispose();
			this.key = null;
		}
		if (this.ownsHandle && this.provider != IntPtr.Zero)
			FeatureFlags.CryptReleaseContext(this.provider, 0);
	}
}
