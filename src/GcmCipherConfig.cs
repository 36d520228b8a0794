using System;

/// <summary>
/// In-memory settings of a GCM cryptographic message.
/// </summary>
internal class GcmCipherConfig
{
	private CipherOperationParams cipher;
	private int tagSize;
	private byte[] tag;
	private byte[] associatedData;

	public GcmCipherConfig(CipherOperationParams args, byte[] tag, int tagSize, byte[] associatedData)
	{
		if (args == null) throw new ArgumentNullException(StringLookup.GetString(88294));

		Cipher = args;
		TagSize = tagSize;
		// Copied so that later changes to the caller's array cannot alter a transform already
		// configured.
		Tag = tag == null ? null : ByteArrayUtilities.CloneArray(tag);
		// A missing value is stored as an empty array, so this property is never null.
		AssociatedData = associatedData != null ? ByteArrayUtilities.CloneArray(associatedData) : new byte[0];
	}

	public CipherOperationParams Cipher
	{
		get
		{
			return cipher;
		}
		private set
		{
			cipher = value;
		}
	}

	/// <summary>
	/// Gets the authentication tag length.
	/// </summary>
	public int TagSize
	{
		get
		{
			return tagSize;
		}
		private set
		{
			tagSize = value;
		}
	}

	/// <summary>
	/// Gets a copy of the tag, or <b>null</b>.
	/// </summary>
	public byte[] Tag
	{
		get
		{
			return tag;
		}
		private set
		{
			tag = value;
		}
	}

	/// <summary>
	/// Gets a copy of the associated data (empty when none was given).
	/// </summary>
	public byte[] AssociatedData
	{
		get
		{
			return associatedData;
		}
		private set
		{
			associatedData = value;
		}
	}

	/// <summary>
	/// Performs a conversion of the instance to an <see cref="CipherOperationParams"/> instance.
	/// </summary>
	/// <param name="aesGcm">Existing instance of <see cref="GcmCipherConfig"/> to be converted.</param>
	/// <returns>The <see cref="CipherOperationParams"/> of the instance.</returns>
	public static implicit operator CipherOperationParams(GcmCipherConfig aesGcm)
	{
		return aesGcm.Cipher;
	}
}
