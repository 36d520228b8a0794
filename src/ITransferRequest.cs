/// <summary>
/// A finished record write handed back to the channel: the writer that sent it and the byte count it
/// reports.
/// </summary>
internal interface ITransferRequest
{
	ChunkWriter Writer { get; }

	int BytesWritten { get; }
}
