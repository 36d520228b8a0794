/// <summary>
/// One method that returns a key blob as a byte array.
/// </summary>
internal interface IKeyBlobProvider
{
	byte[] GetKeyBlob();
}
