/// <summary>
/// Returns a public key blob and signs data with the key.
/// </summary>
internal interface IKeyMaterial
{
	byte[] GetPublicKeyBlob();

	byte[] SignData(byte[] data);
}
