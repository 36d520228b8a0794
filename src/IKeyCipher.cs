/// <summary>
/// Encrypts and decrypts data per HashSpec; CanHandleRequest reports whether a spec is supported.
/// </summary>
internal interface IKeyCipher
{
	bool CanHandleRequest(HashSpec spec);

	byte[] Decrypt(byte[] data, HashSpec spec);

	byte[] Encrypt(byte[] data, HashSpec spec);
}
