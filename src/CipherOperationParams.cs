/*
 * Bundles the inputs for one symmetric cipher operation: a native algorithm handle, the
 * encrypt-or-decrypt direction, the key, the block size, an optional IV and an optional integer.
 * The constructor checks its arguments and stores them, and afterwards only OptionalValue can be
 * changed from outside.
 */
using System;

internal class CipherOperationParams {

	private BcryptAlgorithmHandle safeKeyHandle;
	private BlockMode direction;
	private byte[] key;
	private int blockSize;
	private int? optionalValue;
	private byte[] iv;

	/// <summary>
	/// The checks run in the order direction, handle, key, block size, so when several arguments
	/// are bad the first failing one decides the exception. An empty key passes, an IV of any
	/// length passes, and a null IV stays null.
	/// </summary>
	public CipherOperationParams(BcryptAlgorithmHandle handle, BlockMode direction, byte[] key, int blockSize, byte[] iv, int? optionalValue) {
		if (direction != BlockMode.Encrypt && direction != BlockMode.Decrypt) throw new ArgumentException(StringLookup.GetString(75621));
		if (handle == null) throw new ArgumentNullException(StringLookup.GetString(75543));
		if (key == null) throw new ArgumentNullException(StringLookup.GetString(23397));
		if (blockSize <= 0) throw new ArgumentOutOfRangeException(StringLookup.GetString(87212));

		this.SafeKeyHandle = handle;
		this.Direction = direction;
		this.Key = ByteArrayUtilities.CloneArray(key);
		this.BlockSize = blockSize;
		this.OptionalValue = optionalValue;
		this.Iv = iv != null ? ByteArrayUtilities.CloneArray(iv) : null;
	}


	public BcryptAlgorithmHandle SafeKeyHandle { get { return safeKeyHandle; } private set { safeKeyHandle = value; } }


	public BlockMode Direction { get { return direction; } private set { direction = value; } }


	public byte[] Key { get { return key; } private set { key = value; } }


	public int BlockSize { get { return blockSize; } private set { blockSize = value; } }


	public int? OptionalValue { get { return optionalValue; } set { optionalValue = value; } }


	public byte[] Iv { get { return iv; } private set { iv = value; } }
}
