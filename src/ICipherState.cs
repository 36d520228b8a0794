/// <summary>
/// A block cipher: each call transforms one BlockSize block from input to output at the given
/// offsets.
/// </summary>
internal interface ICipherState
{
	int BlockSize
	{
		get;
	}

	void EncryptBlock(byte[] input, int inputOffset, byte[] output, int outputOffset);

	void DecryptBlock(byte[] input, int inputOffset, byte[] output, int outputOffset);
}
