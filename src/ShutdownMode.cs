/// <summary>
/// None, Receive, Send and Both are 0 to 3, and Both equals Receive | Send numerically.
/// </summary>
internal enum ShutdownMode
{
	None,
	Receive,
	Send,
	Both
}
