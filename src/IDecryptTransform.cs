/// <summary>
/// Adds SetTag, which takes a tag as a buffer, an offset and a count.
/// </summary>
internal interface IDecryptTransform : ICryptoTransformEx
{
	void SetTag(byte[] buffer, int offset, int count);
}
