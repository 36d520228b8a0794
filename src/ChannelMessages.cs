/// <summary>
/// Shared constants and messages of network channels.
/// </summary>
internal abstract class ChannelMessages
{
	/// <summary>
	/// {0} is the format string's only placeholder; the text ends with "#".
	/// </summary>
	public const string ChannelNameFormat = "Network channel: {0} #";

	public const int Unset = 0;

	public const string ShutdownErrorMessage = "Cannot run operation after shutdown.";

	public const string UnexpectedCallMessage = "Unexpected method call.";

	/// <summary>
	/// Reading and Writing both equal 1, so their values cannot tell them apart.
	/// </summary>
	public const int Reading = 1;

	public const int Writing = 1;

	public const string ReadInProgressMessage = "Another read operation is in progress.";

	public const string WriteInProgressMessage = "Another write operation is in progress.";

	/// <summary>
	/// Only derived classes can call this constructor; the class has only constants.
	/// </summary>
	protected ChannelMessages()
	{
	}
}
