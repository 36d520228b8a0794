using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;

/// <summary>
/// Windows crypto interop: the certificate store and certificate property calls of crypt32.dll,
/// the CNG key storage calls of ncrypt.dll and the CryptoAPI key calls of advapi32.dll, with the
/// switches that tell whether these native routes are used. The imports are only reached after
/// those switches or the callers have checked that the code runs on Windows.
/// </summary>
[SuppressUnmanagedCodeSecurity]
internal static class FeatureFlags
{
	private const string Crypt32 = "crypt32.dll";
	private const string NCrypt = "ncrypt.dll";
	private const string Advapi32 = "advapi32.dll";

	private static readonly bool isWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

	#region Switches

	/// <summary>
	/// True when CNG (ncrypt.dll) is there: Windows Vista and later.
	/// </summary>
	internal static bool IsCngAvailable
	{
		get { return FeatureFlags2.IsCngAvailable; }
	}

	/// <summary>
	/// True when certificate stores are kept in native crypt32 stores (Windows) rather than in
	/// a list.
	/// </summary>
	internal static bool UseNativeStore
	{
		get { return isWindows; }
	}

	/// <summary>
	/// True when certificate private keys are opened from the key containers the certificate's
	/// properties name (Windows).
	/// </summary>
	internal static bool UseKeyContainers
	{
		get { return isWindows; }
	}

	/// <summary>
	/// True when a private key is imported for a certificate into a key container of its own and
	/// linked to the certificate (Windows).
	/// </summary>
	internal static bool ManagedKeyImport
	{
		get { return isWindows; }
	}

	#endregion

	#region Structures

	/// <summary>
	/// CRYPT_KEY_PROV_INFO.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct CryptKeyProvInfo
	{
		[MarshalAs(UnmanagedType.LPWStr)]
		public string ContainerName;
		[MarshalAs(UnmanagedType.LPWStr)]
		public string ProvName;
		public int ProvType;
		public uint Flags;
		public uint ProvParamCount;
		public IntPtr ProvParams;
		public int KeySpec;
	}

	/// <summary>
	/// PUBLICKEYSTRUC followed by RSAPUBKEY: the header of a CryptoAPI RSA public key blob.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal struct RsaBlobHeader
	{
		public byte Type;
		public byte Version;
		public short Reserved;
		public int KeyAlgorithm;
		public int Magic;
		public int BitLength;
		public int PublicExponent;
	}

	#endregion

	#region ncrypt.dll

	/// <summary>
	/// Throws a CryptographicException for a failed (non-zero) status.
	/// </summary>
	internal static void CheckError(int status)
	{
		if (status != 0)
			throw new CryptographicException(status);
	}

	[DllImport(NCrypt, EntryPoint = "NCryptOpenStorageProvider", CharSet = CharSet.Unicode)]
	internal static extern int OpenStorageProvider(out IntPtr provider, string providerName, int flags);

	[DllImport(NCrypt, EntryPoint = "NCryptOpenKey", CharSet = CharSet.Unicode)]
	internal static extern int OpenKey(IntPtr provider, out IntPtr key, string keyName, int legacyKeySpec, int flags);

	[DllImport(NCrypt, EntryPoint = "NCryptSignHash")]
	internal static extern int SignHash(IntPtr key, IntPtr paddingInfo, byte[] hash, int hashLength, byte[] signature, int signatureLength, out int resultLength, int flags);

	[DllImport(NCrypt, EntryPoint = "NCryptDecrypt")]
	internal static extern int DecryptData(IntPtr key, byte[] input, int inputLength, IntPtr paddingInfo, byte[] output, int outputLength, out int resultLength, int flags);

	[DllImport(NCrypt, EntryPoint = "NCryptDeleteKey")]
	internal static extern int DeleteKey(IntPtr key, int flags);

	[DllImport(NCrypt, EntryPoint = "NCryptFreeObject")]
	internal static extern int FreeObject(IntPtr handle);

	[DllImport(NCrypt, EntryPoint = "NCryptImportKey", CharSet = CharSet.Unicode)]
	internal static extern int ImportKey(IntPtr provider, IntPtr importKey, string blobType, ref DsaStructures.BlobParameters parameters, out IntPtr key, byte[] data, int dataLength, uint flags);

	[DllImport(NCrypt, EntryPoint = "NCryptFinalizeKey")]
	internal static extern int FinalizeKey(IntPtr key, uint flags);

	[DllImport(NCrypt, EntryPoint = "NCryptSetProperty", CharSet = CharSet.Unicode)]
	internal static extern int SetProperty(IntPtr handle, string property, byte[] value, int valueLength, uint flags);

	[DllImport(NCrypt, EntryPoint = "NCryptGetProperty", CharSet = CharSet.Unicode)]
	internal static extern int GetProperty(IntPtr handle, string property, byte[] output, int outputLength, out int resultLength, int flags);

	[DllImport(NCrypt, EntryPoint = "NCryptExportKey", CharSet = CharSet.Unicode)]
	internal static extern int ExportKey(IntPtr key, IntPtr exportKey, string blobType, IntPtr parameterList, byte[] output, int outputLength, out int resultLength, int flags);

	#endregion

	#region advapi32.dll

	[DllImport(Advapi32, EntryPoint = "CryptAcquireContextW", CharSet = CharSet.Unicode, SetLastError = true)]
	internal static extern int CryptAcquireContext(out IntPtr provider, string container, string providerName, int providerType, uint flags);

	[DllImport(Advapi32, EntryPoint = "CryptReleaseContext", SetLastError = true)]
	internal static extern int CryptReleaseContext(IntPtr provider, int flags);

	[DllImport(Advapi32, EntryPoint = "CryptGenKey", SetLastError = true)]
	internal static extern int GenerateKeyPair(IntPtr provider, int algorithmId, uint flags, out IntPtr key);

	[DllImport(Advapi32, EntryPoint = "CryptDestroyKey", SetLastError = true)]
	internal static extern int DestroyKey(IntPtr key);

	[DllImport(Advapi32, EntryPoint = "CryptExportKey", SetLastError = true)]
	internal static extern int ExportKey(IntPtr key, IntPtr exportKey, int blobType, int flags, IntPtr data, ref int dataLength);

	[DllImport(Advapi32, EntryPoint = "CryptImportKey", SetLastError = true)]
	internal static extern int ImportKeyPair(IntPtr provider, IntPtr data, int dataLength, IntPtr publicKey, int flags, out IntPtr key);

	[DllImport(Advapi32, EntryPoint = "CryptSetKeyParam", SetLastError = true)]
	internal static extern int SetKeyParameter(IntPtr key, int parameter, IntPtr data, int flags);

	#endregion

	#region crypt32.dll

	[DllImport(Crypt32, SetLastError = true)]
	internal static extern int CertGetCertificateContextProperty(IntPtr certificate, int propertyId, IntPtr data, out int dataLength);

	[DllImport(Crypt32, SetLastError = true)]
	internal static extern int CertSetCertificateContextProperty(IntPtr certificate, int propertyId, int flags, ref CryptKeyProvInfo data);

	[DllImport(Crypt32, SetLastError = true)]
	internal static extern int CryptAcquireCertificatePrivateKey(IntPtr certificate, uint flags, IntPtr parameters, out IntPtr key, out int keySpec, out int callerFreeProvider);

	[DllImport(Crypt32, CharSet = CharSet.Unicode, SetLastError = true)]
	internal static extern IntPtr CertOpenStore(IntPtr storeProvider, int encodingType, IntPtr cryptProvider, int flags, string parameter);

	[DllImport(Crypt32, SetLastError = true)]
	internal static extern int CertCloseStore(IntPtr store, int flags);

	[DllImport(Crypt32, CharSet = CharSet.Unicode, SetLastError = true)]
	internal static extern int PFXExportCertStoreEx(IntPtr store, IntPtr pfx, string password, IntPtr reserved, uint flags);

	[DllImport(Crypt32, SetLastError = true)]
	internal static extern int PFXIsPFXBlob(IntPtr pfx);

	[DllImport(Crypt32, CharSet = CharSet.Unicode, SetLastError = true)]
	internal static extern int PFXVerifyPassword(IntPtr pfx, string password, int flags);

	[DllImport(Crypt32, CharSet = CharSet.Unicode, SetLastError = true)]
	internal static extern IntPtr PFXImportCertStore(IntPtr pfx, string password, uint flags);

	[DllImport(Crypt32, SetLastError = true)]
	internal static extern int CertAddCertificateContextToStore(IntPtr store, IntPtr certificate, int addDisposition, IntPtr storeContext);

	[DllImport(Crypt32, SetLastError = true)]
	internal static extern IntPtr CertDuplicateCertificateContext(IntPtr certificate);

	[DllImport(Crypt32, SetLastError = true)]
	internal static extern int CertDeleteCertificateFromStore(IntPtr certificate);

	[DllImport(Crypt32, SetLastError = true)]
	internal static extern IntPtr CertEnumCertificatesInStore(IntPtr store, IntPtr previous);

	[DllImport(Crypt32, SetLastError = true)]
	internal static extern int CertFreeCertificateContext(IntPtr certificate);

	[DllImport(Crypt32, SetLastError = true)]
	internal static extern IntPtr CertFindCertificateInStore(IntPtr store, int encodingType, int findFlags, int findType, IntPtr findParameter, IntPtr previous);

	#endregion
}
