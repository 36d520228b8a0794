/// <summary>
/// Writes no body bytes, so the output is the header alone.
/// </summary>
internal class FinishedSerializer : MessageSerializer<EndOfEarlyDataMessage2>
{
	protected override void WriteBody( BinaryBuffer output, EndOfEarlyDataMessage2 value)
	{
	}
}
