/// <summary>
/// Builds cipher transforms from a key and CipherParameters.
/// </summary>
internal interface ITransformFactory
{
	IEncryptTransform CreateDecryptor(byte[] key, CipherParameters parameters);

	IDecryptTransform CreateEncryptor(byte[] key, CipherParameters parameters);
}
