/// <summary>
/// A receive step handed back to the channel: the operation it belongs to, the content type of the
/// record and the data received.
/// </summary>
internal interface ITransfer
{
	TransferOperation Operation { get; }

	AlertLevel ContentType { get; }

	Segment<byte> Data { get; }
}
