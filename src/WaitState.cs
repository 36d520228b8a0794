/// <summary>
/// Waiting is 0 and so is the default; Signaled is 1.
/// </summary>
internal enum WaitState
{
	Waiting = 0,
	Signaled = 1
}
