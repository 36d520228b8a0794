/// <summary>
/// Source of random bytes for the handshake (random values, session ids).
/// </summary>
internal interface KeyProvider2
{
	/// <summary>
	/// Generates the given number of random bytes.
	/// </summary>
	Segment<byte> GenerateRandomBytes(int sizeInBytes);
}
