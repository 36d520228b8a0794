/// <summary>
/// None is zero; every other member is a fixed nonzero code.
/// </summary>
internal enum ErrorCode2
{
	None = 0,
	Ecs = 1162040064,
	Eck = 1162038016,
	Ecdp = 1162036304,
	Ecdv = 1162036310,
	Eckp = 1162038096,
	Eckv = 1162038102,
	Ecd = 1162036224,
	EckShort = 4539211
}
