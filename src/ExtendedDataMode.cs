/// <summary>
/// How a channel delivers extended data (e.g. stderr): Separate raises it only through the
/// ExtendedDataReceived event, Merged also puts it into the normal data stream, and Events raises
/// the event for normal data as well.
/// </summary>
internal enum ExtendedDataMode
{
	Separate,
	Merged,
	Events
}
