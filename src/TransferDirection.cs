/// <summary>
/// Values 0 to 5; Both follows Download, and Default and Denied come after it.
/// </summary>
public enum TransferDirection
{
	None,
	Upload,
	Download,
	Both,
	Default,
	Denied
}
