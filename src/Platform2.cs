using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;

/// <summary>
/// The Windows CryptoAPI Diffie-Hellman provider (PROV_DSS_DH) that DiffieHellman2 works with.
/// </summary>
internal static class Platform2
{
	private const int PROV_DSS_DH = 13;
	private const uint CRYPT_VERIFYCONTEXT = 0xF0000000;
	private const int PP_ENUMALGS_EX = 22;
	private const int CRYPT_FIRST = 1;
	private const int CALG_DH_EPHEM = 0xAA02;

	// PROV_ENUMALGS_EX: aiAlgid, dwDefaultLen, dwMinLen, dwMaxLen, dwProtocols, dwNameLen,
	// szName[20], dwLongNameLen, szLongName[40].
	private const int EnumAlgsExSize = 88;
	private const int MaxLengthOffset = 12;

	/// <summary>
	/// Opens the default Diffie-Hellman provider; with verifyContext no key container is used,
	/// which is what ephemeral keys need. The handle is the caller's.
	/// </summary>
	[SecuritySafeCritical]
	internal static IntPtr CreateAlgorithmProvider(bool verifyContext)
	{
		IntPtr provider;
		if (FeatureFlags.CryptAcquireContext(out provider, null, null, PROV_DSS_DH, verifyContext ? CRYPT_VERIFYCONTEXT : 0) == 0)
			throw new CryptographicException(Marshal.GetLastWin32Error());
		return provider;
	}

	/// <summary>
	/// True when the Diffie-Hellman provider makes ephemeral keys of up to 4096 bits (the
	/// enhanced provider does, the base one stops at 1024). Always false off Windows.
	/// </summary>
	[SecuritySafeCritical]
	internal static bool DoesSupportBigDHKeys()
	{
		if (Environment.OSVersion.Platform != PlatformID.Win32NT)
			return false;

		IntPtr provider;
		if (FeatureFlags.CryptAcquireContext(out provider, null, null, PROV_DSS_DH, CRYPT_VERIFYCONTEXT) == 0)
			return false;
		try
		{
			byte[] info = new byte[EnumAlgsExSize];
			int flags = CRYPT_FIRST;
			while (true)
			{
				int length = info.Length;
				if (!CryptGetProvParam(provider, PP_ENUMALGS_EX, info, ref length, flags))
					return false;
				flags = 0;
				if (BitConverter.ToInt32(info, 0) == CALG_DH_EPHEM)
					return BitConverter.ToInt32(info, MaxLengthOffset) >= 4096;
			}
		}
		finally
		{
			FeatureFlags.CryptReleaseContext(provider, 0);
		}
	}

	[DllImport("advapi32.dll", SetLastError = true)]
	private static extern bool CryptGetProvParam(IntPtr provider, int parameter, byte[] data, ref int dataLength, int flags);
}
