using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Helper class for native algorithm properties
/// </summary>
[SecuritySafeCritical]
static class DsaBlobUtil
{
	/// <summary>
	/// Block lengths in bytes that ToKeyKind maps to blob versions: 20, 32 and 64.
	/// </summary>
	public const int SmallBlockLength = 20;
	public const int MediumBlockLength = 32;
	public const int LargeBlockLength = 64;

	/// <summary>
	/// Computed once in the static initializer; the text is encoded as UTF-16 little endian.
	/// </summary>
	public static readonly byte[] UnicodeBytes = Encoding.Unicode.GetBytes(StringLookup.GetString(88317));
	static readonly Dictionary<CipherMode, string> modeNames;
	static DsaBlobUtil()
	{
		Dictionary<CipherMode, string> dictionary = new Dictionary<CipherMode, string>();
		dictionary.Add(CipherMode.CBC, StringLookup.GetString(75228));
		dictionary.Add(CipherMode.ECB, StringLookup.GetString(75212));
		modeNames = dictionary;
	}
	/// <summary>
	/// Converts a size in bytes to a size in bits.
	/// </summary>
	/// <param name="bytes">The size in bytes.</param>
	/// <returns>Size in bits.</returns>
	public static int BytesToBits(int bytes)
	{
		return bytes * 8;
	}
	/// <summary>
	/// Gets the chaining mode identifier.
	/// </summary>
	/// <param name="cipherMode">The cipher mode.</param>
	/// <returns>Chaining mode string identifier.</returns>
	public static string GetModeName(CipherMode cipherMode)
	{
		// Only CBC and ECB are mapped; any other mode throws KeyNotFoundException.
		return modeNames[cipherMode];
	}
	/// <summary>
	/// Gets the algorithm property value.
	/// </summary>
	/// <param name="property">The property name.</param>
	/// <param name="handle">The handle.</param>
	/// <returns>The property value.</returns>
	public static int GetIntProperty(string property, SafeHandle handle)
	{
		if (handle == null)
			throw new ArgumentNullException(StringLookup.GetString(75260));

		// The property is read into four bytes and decoded in machine byte order, so it must be a
		// 32-bit value.
		byte[] x = new byte[4];
		int y = 0;

		uint u = DsaStructures.GetProperty(handle, property, x, x.Length, ref y, 0);
		DsaStructures.ThrowOnError(u);
		return BitConverter.ToInt32(x, 0);
	}
	/// <summary>
	/// Reads the cipher information of the algorithm.
	/// </summary>
	/// <param name="algorithm">The algorithm handle.</param>
	/// <returns>Cipher information.</returns>
	public static DsaStructures.NativeCipherInfo ReadCipherInfo(BcryptAlgorithmHandle algorithm)
	{
		return ReadProperty<DsaStructures.NativeCipherInfo>(StringLookup.GetString(75250), algorithm);
	}
	/// <summary>
	/// Gets the valid key sizes of the algorithm.
	/// </summary>
	/// <param name="algorithm">The algorithm handle.</param>
	/// <returns>Valid key sizes.</returns>
	public static KeySizes[] GetKeySizes(BcryptAlgorithmHandle algorithm)
	{
		DsaStructures.NativeKeySizesInfo b = ReadProperty<DsaStructures.NativeKeySizesInfo>(DsaStructures.KeyLengthsProperty, algorithm);
		// The native property describes a single range, so exactly one KeySizes entry is returned.
		KeySizes[] result = new KeySizes[1];
		result[0] = ToKeySizes(b);
		return result;
	}
	/// <summary>
	/// Converts the key length to .NET counterpart.
	/// </summary>
	/// <param name="keyLengths">The key lengths.</param>
	/// <returns></returns>
	public static KeySizes ToKeySizes(DsaStructures.NativeKeySizesInfo keyLengths)
	{
		return new KeySizes(keyLengths.MinBits, keyLengths.MaxBits, keyLengths.Increment);
	}
	/// <summary>
	/// Gets the kind that matches a size in bytes.
	/// </summary>
	/// <param name="hashSize">The size in bytes.</param>
	/// <returns></returns>
	public static DsaStructures.BlobVersion ToKeyKind(int hashSize)
	{
		switch (hashSize)
		{
			case SmallBlockLength:
				return DsaStructures.BlobVersion.Sha1;
			case MediumBlockLength:
				return DsaStructures.BlobVersion.Sha256;
			case LargeBlockLength:
				return DsaStructures.BlobVersion.Sha512;
			default:
				throw new ArgumentOutOfRangeException(StringLookup.GetString(53707));
		}
	}
	/// <summary>
	/// Converts the size in bits to size in bytes.
	/// </summary>
	/// <param name="nBits">The n bits.</param>
	/// <returns></returns>
	public static int BitsToBytes(int nBits)
	{
		// Integer division drops remaining bits, for example 12 bits gives 1 byte.
		return nBits / 8;
	}
	/// <summary>
	/// Checks whether two memory blocks of the same length overlap.
	/// </summary>
	/// <param name="first">First block base address.</param>
	/// <param name="length">Block size.</param>
	/// <param name="second">Second block base address.</param>
	/// <returns></returns>
	public static bool RangesOverlap(int first, int length, int second)
	{
		// Identical base addresses count as not overlapping, so in-place use of the same block is
		// allowed.
		if (first == second)
			return false;

		// Example: first 100, second 110, length 16 gives firstEnd 116; 110 < 116, so the blocks
		// overlap.
		int firstEnd = first + length;
		int secondEnd = second + length;

		if (first >= secondEnd)
			return false;

		return second < firstEnd;
	}
	/// <summary>
	/// Creates the memory block used by the algorithm.
	/// </summary>
	/// <param name="algorithmHandle">The algorithm handle.</param>
	/// <returns></returns>
	public static DsaStructures.KeyHandle AllocateBuffer(BcryptAlgorithmHandle algorithmHandle)
	{
		// On systems that are neither Vista-level nor trimmed, an empty handle is returned and no
		// native memory is allocated.
		if (!CoreUtilities.IsWindowsVista && !CoreUtilities.IsTrimmed)
			return new DsaStructures.KeyHandle();

		int expectedLength = GetIntProperty(DsaStructures.ObjectLengthProperty, algorithmHandle);
		IntPtr buffer = Marshal.AllocHGlobal(expectedLength);
		return new DsaStructures.KeyHandle(buffer, expectedLength);
	}
	private static T ReadProperty<T>(string property, SafeHandle handle)
	{
		if (handle == null)
			throw new ArgumentNullException(StringLookup.GetString(75236));
		if (handle.IsInvalid)
			throw new ArgumentException(StringLookup.GetString(75236));

		Type t = typeof(T);
		// The buffer is sized from the marshalled layout of T, so T must be a blittable struct
		// matching the native property.
		int expectedSize = Marshal.SizeOf(t);

		using (DsaStructures.KeyReference

			block = new DsaStructures.KeyReference(Marshal.AllocHGlobal(expectedSize)))
		{
			int resultSize = 0;
			uint nCryptStatusCode = DsaStructures.GetPropertyToPointer(handle, property,
				block.DangerousGetHandle(), expectedSize, ref resultSize, 0);
			DsaStructures.ThrowOnError(nCryptStatusCode);
			// The structure is copied out before the block is freed at the end of the using scope.
			T ret = (T) Marshal.PtrToStructure(block.DangerousGetHandle(), t);
			return ret;
		}
	}
}
