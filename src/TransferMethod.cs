/// <summary>
/// Whether a transfer batch copies its sources or moves them (deleting each source once it is
/// transferred).
/// </summary>
internal enum TransferMethod
{
	Copy,
	Move
}
