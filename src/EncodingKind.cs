/// <summary>
/// How an encoding maps characters to bytes: one byte per character, UTF-8, or any other
/// multi-byte form.
/// </summary>
internal enum EncodingKind
{
	SingleByte = 0,
	Utf8 = 1,
	MultiByte = 2
}
