/// <summary>
/// Log categories numbered 1 (Connection) to 4 (Transfer).
/// </summary>
internal enum LogCategory : int
{
	Connection = 1,
	Authentication = 2,
	Session = 3,
	Transfer = 4
}
