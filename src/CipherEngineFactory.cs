using System;

/// <summary>
/// Creates AES-GCM transforms on the native (CNG) engine.
/// </summary>
internal static class CipherEngineFactory
{
	/// <summary>
	/// Gets the native AES-GCM descriptor, or null when the native engine is not available.
	/// </summary>
	private static SymmetricAlgorithmDescriptor GetDescriptor()
	{
		return SymmetricAlgorithmDescriptor.CreateWithProvider(AlgorithmName.BaseTwelve, StringLookup.GetString(88317));
	}

	/// <summary>
	/// Tells whether the native engine offers AES-GCM with the given block and tag sizes (in bytes).
	/// </summary>
	public static bool IsSupported(int blockSize, int tagSize)
	{
		if (blockSize != 16 || tagSize <= 0 || tagSize > 16)
			return false;
		return GetDescriptor() != null;
	}

	/// <summary>
	/// Creates an AES-GCM encryptor whose tags are tagSize bytes long.
	/// </summary>
	public static IEncryptTransform CreateGcmEncryptor(byte[] key, int blockSize, int tagSize)
	{
		CipherParameters parameters = new CipherParameters();
		parameters.BlockSize = tagSize;
		return (IEncryptTransform)CreateAlgorithm().CreateEncryptor(key, parameters);
	}

	/// <summary>
	/// Creates an AES-GCM decryptor whose tags are tagSize bytes long.
	/// </summary>
	public static IDecryptTransform CreateGcmDecryptor(byte[] key, int blockSize, int tagSize)
	{
		CipherParameters parameters = new CipherParameters();
		parameters.BlockSize = tagSize;
		return (IDecryptTransform)CreateAlgorithm().CreateDecryptor(key, parameters);
	}

	private static GcmBcryptAlgorithm CreateAlgorithm()
	{
		SymmetricAlgorithmDescriptor descriptor = GetDescriptor();
		if (descriptor == null)
			throw new NotSupportedException();
		return new GcmBcryptAlgorithm(descriptor);
	}
}
