/*
 * Defines the states and choices used when reporting file operations: delete, transfer and
 * directory-traversal stages, item kinds, conditions for overwriting, and reactions to a transfer
 * problem.
 */
namespace Rebex.IO
{
	internal enum DeleteProgressState
	{
		FileDeleting = 1,
		FileDeleted,
		DirectoryProcessing,
		DirectoryDeleted,
		DeleteCompleted,
	}
	internal enum ItemType
	{
		File = 0,
		Directory,
		Device,
		Offline,
	}
	internal enum OverwriteCondition
	{
		None = 0,
		SizeDiffers = 1,
		Older = 2,
		ChecksumDiffers = 4,
	}
	internal enum TransferAction
	{
		Uploading = 1,
		Downloading,
		Deleting,
		Listing,
	}
	internal enum TransferProblemReaction
	{
		/// <summary>
		/// Each reaction is its own bit, from 0x1 up to 0x80, so several can be OR-combined into
		/// one value.
		/// </summary>
		Cancel = 0x1,
		Fail = 0x2,
		Skip = 0x4,
		Retry = 0x8,
		Overwrite = 0x10,
		Rename = 0x20,
		Resume = 0x40,
		FollowLink = 0x80,
	}
	internal enum TransferProgressState
	{
		DirectoryProcessing = 1,
		FileTransferring,
		FileTransferred,
		DataBlockProcessed,
		TransferCompleted,
	}
	internal enum TraversingState
	{
		HierarchyRetrieving = 1,
		HierarchyRetrieved,
		DirectoryRetrieving,
		DirectoryRetrieved,
	}
}
