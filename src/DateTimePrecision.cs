/// <summary>
/// How finely two times are compared: exactly, to the second, to the two seconds of FAT file
/// times, or to the day.
/// </summary>
internal enum DateTimePrecision
{
	None = 0,
	Seconds = 1,
	FAT = 2,
	Days = 3
}
