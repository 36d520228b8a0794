/*
 * Declares the managed side of the Windows CNG (bcrypt.dll) interface: its enums and sequential
 * structs copy the native buffer, padding, cipher-mode and key-blob layouts; its handle classes
 * close algorithms, keys, hashes and secrets when released; and its extern methods bind the entry
 * points. A typical key path opens an algorithm, reads ObjectLength, generates or imports a key,
 * then encrypts, signs or hashes through it. A key exchange runs GenerateKeyPair, FinalizeKeyPair,
 * CreateSecret and then DeriveKey. The native calls return an NTSTATUS, which callers pass to
 * ThrowOnError.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// Native Windows CNG (bcrypt.dll) handles, structures and entry points. Callers reach these only
/// after checking that they run on Windows.
/// </summary>
[SecuritySafeCritical]
internal static class DsaStructures
{
	/// <summary>
	/// BCRYPT_OBJECT_LENGTH property: size of the object buffer the algorithm needs.
	/// </summary>
	public const string ObjectLengthProperty = "ObjectLength";

	/// <summary>
	/// BCRYPT_KEY_LENGTHS property: the key sizes the algorithm accepts.
	/// </summary>
	public const string KeyLengthsProperty = "KeyLengths";

	/// <summary>
	/// Buffer types of a parameter list (KDF_* and NCRYPTBUFFER_* values).
	/// </summary>
	public enum BlobKind : int
	{
		/// <summary>
		/// These values are written unchanged into NativeParameter.Type, so each must keep its
		/// native number; 6 has no member here.
		/// </summary>
		HashAlgorithm = 0,
		SecretPrepend = 1,
		SecretAppend = 2,
		HmacKey = 3,
		TlsPrfLabel = 4,
		TlsPrfSeed = 5,
		TlsPrfProtocol = 7,
		KeyName = 45
	}

	/// <summary>
	/// Hash algorithm of a DSA key blob (HASHALGORITHM_ENUM).
	/// </summary>
	public enum BlobVersion : int
	{
		Sha1 = 0,
		Sha256 = 1,
		Sha512 = 2
	}

	/// <summary>
	/// BCryptBuffer.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct NativeParameter
	{
		/// <summary>
		/// Byte length of the memory DataBlob points to.
		/// </summary>
		public int DataBlobCount;
		public BlobKind Type;
		public IntPtr DataBlob;
	}

	/// <summary>
	/// BCryptBufferDesc.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct BlobParameters
	{
		/// <summary>
		/// Count is the number of NativeParameter entries stored back to back in unmanaged memory
		/// at Array.
		/// </summary>
		public int Version;
		public int Count;
		public IntPtr Array;
	}

	/// <summary>
	/// BCRYPT_KEY_LENGTHS_STRUCT.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct NativeKeySizesInfo
	{
		/// <summary>
		/// Sizes are in bits; for example, min 128, max 256 and increment 64 allow 128, 192 and
		/// 256.
		/// </summary>
		public int MinBits;
		public int MaxBits;
		public int Increment;
	}

	/// <summary>
	/// BCRYPT_AUTH_TAG_LENGTHS_STRUCT.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct NativeCipherInfo
	{
		/// <summary>
		/// Tag lengths are in bytes; for example, min 12, max 16 and increment 1 allow every length
		/// from 12 to 16.
		/// </summary>
		public int MinLength;
		public int MaxLength;
		public int Increment;
	}

	/// <summary>
	/// BCRYPT_PKCS1_PADDING_INFO.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct NativeSignatureHashInfo
	{
		/// <summary>
		/// Points to a null-terminated UTF-16 hash algorithm name, which must stay allocated for
		/// the whole native call.
		/// </summary>
		public IntPtr Name;
	}

	/// <summary>
	/// BCRYPT_PSS_PADDING_INFO.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct NativeSignatureKeyInfo
	{
		public IntPtr Name;
		/// <summary>
		/// Occupies the native salt-length slot, counted in bytes.
		/// </summary>
		public int signatureSize;
	}

	/// <summary>
	/// BCRYPT_OAEP_PADDING_INFO.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct NativeHashKeyInfo
	{
		public IntPtr Algname;
		/// <summary>
		/// These two fields occupy the native OAEP label pointer and label length slots.
		/// </summary>
		public IntPtr Publickey;
		public int Publickeycount;
	}

	/// <summary>
	/// BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct NativeCipherParams
	{
		/// <summary>
		/// Field order and types must match the native struct exactly, since the pointer-sized
		/// fields change the offsets between 32-bit and 64-bit processes; Size must hold the size
		/// of the whole struct.
		/// </summary>
		public int Size;
		public int Version;
		public IntPtr Nonce;
		public int NonceLength;
		public IntPtr AdditionalData;
		public int AdditionalDataLength;
		public IntPtr Tag;
		public int TagLength;
		public IntPtr MacContext;
		public int MacContextLength;
		public int TotalAdditionalDataLength;
		/// <summary>
		/// The native field is 64 bits wide, so it is a long and not an int.
		/// </summary>
		public long TotalDataLength;
		public int Flags;
	}

	/// <summary>
	/// BCRYPT_DSA_KEY_BLOB_V2 header.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct PublicBlobHeader
	{
		public int Magic;
		public int KeyLength;
		public BlobVersion HashAlgorithm;
		public int StandardVersion;
		public int SeedLength;
		public int GroupSize;
		/// <summary>
		/// ByValArray with SizeConst keeps these bytes inline in the struct, as in the native
		/// header, and not behind a pointer.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
		public byte[] Count;
	}

	/// <summary>
	/// BCRYPT_DSA_KEY_BLOB header.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct PrivateBlobHeader
	{
		public int Magic;
		public int KeyLength;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
		public byte[] Count;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
		public byte[] Seed;
		/// <summary>
		/// The 20-byte q limits this header to 160-bit subgroup orders; the V2 header above carries
		/// a separate group size instead.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
		public byte[] Q;
	}

	/// <summary>
	/// BCRYPT_RSAKEY_BLOB header.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct beh
	{
		/// <summary>
		/// The header is followed by the big-endian public exponent and modulus, and in private
		/// blobs by the two primes, with each length taken from the fields below.
		/// </summary>
		public int Magic;
		public int BitLength;
		public int PublicExponentLength;
		public int ModulusLength;
		public int Prime1Length;
		public int Prime2Length;
	}

	/// <summary>
	/// Unmanaged memory allocated with <see cref="Marshal.AllocHGlobal(int)"/>; freed on release.
	/// </summary>
	public sealed class KeyReference : SafeHandleZeroOrMinusOneIsInvalid
	{
		/// <summary>
		/// Takes ownership of the memory; ownsHandle is true, so the memory is released through
		/// ReleaseHandle.
		/// </summary>
		public KeyReference(IntPtr memory)
			: base(true)
		{
			SetHandle(memory);
		}

		protected override bool ReleaseHandle()
		{
			Marshal.FreeHGlobal(handle);
			return true;
		}
	}

	/// <summary>
	/// BCRYPT_ALG_HANDLE.
	/// </summary>
	public sealed class AlgorithmHandle : SafeHandleZeroOrMinusOneIsInvalid
	{
		/// <summary>
		/// The interop marshaler uses the parameterless constructor to build the wrapper that
		/// OpenAlgorithm returns through its out parameter.
		/// </summary>
		public AlgorithmHandle()
			: base(true)
		{
		}

		protected override bool ReleaseHandle()
		{
			// CloseAlgorithm takes the raw IntPtr because the wrapper is itself being released; a
			// zero status reports success.
			return CloseAlgorithm(handle, 0) == 0;
		}
	}

	/// <summary>
	/// BCRYPT_KEY_HANDLE, with the optional caller-owned key object buffer.
	/// </summary>
	public sealed class KeyHandle : SafeHandleZeroOrMinusOneIsInvalid
	{
		private readonly IntPtr keyObject;
		private readonly int keyObjectLength;

		public KeyHandle()
			: base(true)
		{
		}

		/// <summary>
		/// Pairs the handle with a caller-allocated key object buffer so that ReleaseHandle can
		/// free that buffer.
		/// </summary>
		public KeyHandle(IntPtr keyObject, int keyObjectLength)
			: base(true)
		{
			this.keyObject = keyObject;
			this.keyObjectLength = keyObjectLength;
		}

		public IntPtr KeyObject
		{
			get { return keyObject; }
		}

		public int KeyObjectLength
		{
			get { return keyObjectLength; }
		}

		protected override bool ReleaseHandle()
		{
			// The key is destroyed before its object buffer is freed, because CNG uses that buffer
			// until the key is gone.
			bool released = DestroyKey(handle) == 0;
			if (keyObject != IntPtr.Zero)
				Marshal.FreeHGlobal(keyObject);
			// Only the DestroyKey status is reported; the buffer is freed either way.
			return released;
		}
	}

	/// <summary>
	/// BCRYPT_HASH_HANDLE.
	/// </summary>
	public sealed class NativeKeyHandle : SafeHandleZeroOrMinusOneIsInvalid
	{
		public NativeKeyHandle()
			: base(true)
		{
		}

		protected override bool ReleaseHandle()
		{
			return DestroyHash(handle) == 0;
		}
	}

	/// <summary>
	/// BCRYPT_SECRET_HANDLE.
	/// </summary>
	public sealed class ProviderSafeHandle : SafeHandleZeroOrMinusOneIsInvalid
	{
		public ProviderSafeHandle()
			: base(true)
		{
		}

		protected override bool ReleaseHandle()
		{
			return DestroySecret(handle) == 0;
		}
	}

	/// <summary>
	/// BCryptEncrypt or BCryptDecrypt over pinned buffers.
	/// </summary>
	public delegate uint TransformFunction(KeyHandle hKey, IntPtr pbInput, int cbInput, KeyReference pPaddingInfo, byte[] pbIV, int cbIV, IntPtr pbOutput, int cbOutput, out int pcbResult, int dwFlags);

	/// <summary>
	/// BCryptEncrypt or BCryptDecrypt over managed arrays.
	/// </summary>
	public delegate uint NativeOperation(KeyHandle hKey, byte[] pbInput, int cbInput, KeyReference pPaddingInfo, byte[] pbIV, int cbIV, byte[] pbOutput, int cbOutput, out int pcbResult, uint dwFlags);

	/// <summary>
	/// Throws when a native status is not STATUS_SUCCESS.
	/// </summary>
	public static void ThrowOnError(uint status)
	{
		// Any nonzero status throws; failure codes have the high bit set, so the cast makes them
		// negative, for example 0xC000000D becomes -1073741811 as the exception's HResult.
		if (status != 0)
			throw new CryptographicException((int)status);
	}

	/// <summary>
	/// CharSet.Unicode is set on the entry points that take strings, because CNG expects UTF-16
	/// algorithm, property, blob and KDF names.
	/// </summary>
	[DllImport("bcrypt.dll", EntryPoint = "BCryptOpenAlgorithmProvider", CharSet = CharSet.Unicode)]
	public static extern uint OpenAlgorithm(out AlgorithmHandle phAlgorithm, string pszAlgId, string pszImplementation, uint dwFlags);

	[DllImport("bcrypt.dll", EntryPoint = "BCryptCloseAlgorithmProvider")]
	private static extern uint CloseAlgorithm(IntPtr hAlgorithm, int dwFlags);

	[DllImport("bcrypt.dll", EntryPoint = "BCryptSetProperty", CharSet = CharSet.Unicode)]
	public static extern uint SetProperty(AlgorithmHandle hObject, string pszProperty, byte[] pbInput, int cbInput, int dwFlags);

	[DllImport("bcrypt.dll", EntryPoint = "BCryptGetProperty", CharSet = CharSet.Unicode)]
	public static extern uint GetProperty(SafeHandle hObject, string pszProperty, byte[] pbOutput, int cbOutput, ref int pcbResult, int dwFlags);

	/// <summary>
	/// Same entry point as GetProperty, but it writes into unmanaged memory, for example to read a
	/// NativeKeySizesInfo struct directly.
	/// </summary>
	[DllImport("bcrypt.dll", EntryPoint = "BCryptGetProperty", CharSet = CharSet.Unicode)]
	public static extern uint GetPropertyToPointer(SafeHandle hObject, string pszProperty, IntPtr pbOutput, int cbOutput, ref int pcbResult, int dwFlags);

	/// <summary>
	/// pbKeyObject may point to a buffer of the size given by the ObjectLength property; that
	/// buffer must outlive the key.
	/// </summary>
	[DllImport("bcrypt.dll", EntryPoint = "BCryptGenerateSymmetricKey")]
	public static extern uint GenerateSymmetricKey(AlgorithmHandle hAlgorithm, out KeyHandle phKey, IntPtr pbKeyObject, int cbKeyObject, byte[] pbSecret, int cbSecret, int dwFlags);

	[DllImport("bcrypt.dll", EntryPoint = "BCryptDestroyKey")]
	private static extern uint DestroyKey(IntPtr hKey);

	/// <summary>
	/// The IntPtr overloads work on memory the caller has pinned or allocated; the byte[] overloads
	/// below let the marshaler handle the arrays. Calling with a null output and a zero length
	/// returns the required size in pcbResult.
	/// </summary>
	[DllImport("bcrypt.dll", EntryPoint = "BCryptEncrypt")]
	public static extern uint EncryptBuffer(KeyHandle hKey, IntPtr pbInput, int cbInput, KeyReference pPaddingInfo, byte[] pbIV, int cbIV, IntPtr pbOutput, int cbOutput, out int pcbResult, int dwFlags);

	[DllImport("bcrypt.dll", EntryPoint = "BCryptDecrypt")]
	public static extern uint DecryptBuffer(KeyHandle hKey, IntPtr pbInput, int cbInput, KeyReference pPaddingInfo, byte[] pbIV, int cbIV, IntPtr pbOutput, int cbOutput, out int pcbResult, int dwFlags);

	[DllImport("bcrypt.dll", EntryPoint = "BCryptEncrypt")]
	public static extern uint Encrypt(KeyHandle hKey, byte[] pbInput, int cbInput, KeyReference pPaddingInfo, byte[] pbIV, int cbIV, byte[] pbOutput, int cbOutput, out int pcbResult, uint dwFlags);

	[DllImport("bcrypt.dll", EntryPoint = "BCryptDecrypt")]
	public static extern uint Decrypt(KeyHandle hKey, byte[] pbInput, int cbInput, KeyReference pPaddingInfo, byte[] pbIV, int cbIV, byte[] pbOutput, int cbOutput, out int pcbResult, uint dwFlags);

	/// <summary>
	/// pbSecret carries the HMAC key when the algorithm was opened for HMAC; the result is then fed
	/// through ProcessData and FinishObject, in that order.
	/// </summary>
	[DllImport("bcrypt.dll", EntryPoint = "BCryptCreateHash")]
	public static extern uint CreateObject(AlgorithmHandle hAlgorithm, out NativeKeyHandle phHash, KeyReference pbHashObject, int cbHashObject, byte[] pbSecret, int cbSecret, uint dwFlags);

	[DllImport("bcrypt.dll", EntryPoint = "BCryptHashData")]
	public static extern uint ProcessData(NativeKeyHandle hHash, byte[] pbInput, int cbInput, uint dwFlags);

	/// <summary>
	/// cbOutput must equal the hash length of the algorithm.
	/// </summary>
	[DllImport("bcrypt.dll", EntryPoint = "BCryptFinishHash")]
	public static extern uint FinishObject(NativeKeyHandle hHash, byte[] pbOutput, int cbOutput, uint dwFlags);

	[DllImport("bcrypt.dll", EntryPoint = "BCryptDestroyHash")]
	private static extern uint DestroyHash(IntPtr hHash);

	[DllImport("bcrypt.dll", EntryPoint = "BCryptSignHash")]
	public static extern uint SignHash(KeyHandle hKey, IntPtr pPaddingInfo, byte[] pbInput, int cbInput, byte[] pbOutput, int cbOutput, out int pcbResult, uint dwFlags);

	[DllImport("bcrypt.dll", EntryPoint = "BCryptVerifySignature")]
	public static extern uint VerifySignature(KeyHandle hKey, IntPtr pPaddingInfo, byte[] pbHash, int cbHash, byte[] pbSignature, int cbSignature, uint dwFlags);

	[DllImport("bcrypt.dll", EntryPoint = "BCryptExportKey", CharSet = CharSet.Unicode)]
	public static extern uint ExportKey(KeyHandle hKey, KeyHandle hExportKey, string pszBlobType, byte[] pbOutput, uint cbOutput, out uint pcbResult, uint dwFlags);

	/// <summary>
	/// dwLength is the key size in bits; the key cannot be used until FinalizeKeyPair has run on
	/// it.
	/// </summary>
	[DllImport("bcrypt.dll", EntryPoint = "BCryptGenerateKeyPair")]
	public static extern uint GenerateKeyPair(AlgorithmHandle hAlgorithm, out KeyHandle phKey, int dwLength, uint dwFlags);

	[DllImport("bcrypt.dll", EntryPoint = "BCryptFinalizeKeyPair")]
	public static extern uint FinalizeKeyPair(KeyHandle hKey, uint dwFlags);

	[DllImport("bcrypt.dll", EntryPoint = "BCryptImportKeyPair", CharSet = CharSet.Unicode)]
	public static extern uint ImportKeyPair(AlgorithmHandle hAlgorithm, KeyHandle hImportKey, string pszBlobType, out KeyHandle phKey, byte[] pbInput, int cbInput, uint dwFlags);

	[DllImport("bcrypt.dll", EntryPoint = "BCryptSecretAgreement")]
	public static extern uint CreateSecret(KeyHandle hPrivKey, KeyHandle hPubKey, out ProviderSafeHandle phAgreedSecret, uint dwFlags);

	/// <summary>
	/// pParameterList lists NativeParameter entries whose kinds suit the KDF named by pwszKDF, such
	/// as the TLS PRF label, seed and protocol entries.
	/// </summary>
	[DllImport("bcrypt.dll", EntryPoint = "BCryptDeriveKey", CharSet = CharSet.Unicode)]
	public static extern uint DeriveKey(ProviderSafeHandle hSharedSecret, string pwszKDF, ref BlobParameters pParameterList, byte[] pbDerivedKey, uint cbDerivedKey, out uint pcbResult, uint dwFlags);

	[DllImport("bcrypt.dll", EntryPoint = "BCryptDestroySecret")]
	private static extern uint DestroySecret(IntPtr hSecret);
}
