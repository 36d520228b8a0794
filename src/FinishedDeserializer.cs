/// <summary>
/// Produces an EndOfEarlyDataMessage2 from the header alone; no body bytes are read.
/// </summary>
internal class FinishedDeserializer : MessageDeserializer<EndOfEarlyDataMessage2>
{
	public FinishedDeserializer( ExtensionPolicy extensions)
		: base(extensions)
	{
	}

	protected override EndOfEarlyDataMessage2 ReadBody( IStreamBuffer input, MessageHeader meta)
	{
		return new EndOfEarlyDataMessage2(meta);
	}
}
