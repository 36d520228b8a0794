/// <summary>
/// Adds CopyTag, which writes the tag into buffer at offset and returns an int.
/// </summary>
internal interface IEncryptTransform : ICryptoTransformEx
{
	int CopyTag(byte[] buffer, int offset);
}
