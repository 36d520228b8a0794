namespace Rebex.IO
{
	/// <summary>
	/// Kind of problem a transfer batch reports to its problem handler. The values 7 to 11, 16
	/// and 17 (missing items, bad names and failed deletes) are used by number in the engine.
	/// </summary>
	internal enum TransferProblemType
	{
		FileExists = 1,
		CannotCreateDirectory = 2,
		CannotReadFromDirectory = 3,
		CannotTransferFile = 4,
		LinkDetected = 5,
		InfiniteLoopDetected = 6,
		NotFileOrDirectory = 12,
		CannotResolveLink = 13,
		CannotFindFile = 14,
		CannotCalculateChecksum = 15,
		OperationCanceled = 18
	}
}
