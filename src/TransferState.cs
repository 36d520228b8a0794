/*
 * Records one batch's action and resume flag, both fixed at construction, plus the file being
 * worked on and running counters. The caller updates the public counter fields directly, and
 * nothing here checks them against each other. `SetCurrentItem` replaces the item and both paths
 * together. `Clone` takes a shallow snapshot for reporting.
 */
using Rebex.IO;

/// <summary>
/// Counters and current item of a running transfer batch, exported to the progress events.
/// TargetPath is the remote path on upload and the local path otherwise.
/// </summary>
internal class TransferState
{
	private readonly TransferAction action;

	private readonly bool isResumable;

	private FileSystemItem currentItem;

	private string remotePath;

	private string localPath;

	public TransferState(TransferAction action, bool isResumable, bool reserved)
	{
		this.action = action;
		this.isResumable = isResumable;
	}

	public TransferAction Action => this.action;

	public bool IsUpload => this.action == TransferAction.Uploading;

	public bool IsDownload => this.action == TransferAction.Downloading;

	public bool IsDeleting => this.action == TransferAction.Deleting;

	public bool IsResumable => this.isResumable;

	/// <summary>
	/// `UserState` is carried unchanged into each clone.
	/// </summary>
	public object UserState;

	public int FilesTotal;

	public int FilesProcessed;

	public int FilesTransferred;

	public long BytesTotal;

	public long BytesProcessed;

	public long CurrentFileLength;

	public long CurrentFileTransferred;

	public FileSystemItem CurrentItem => this.currentItem;

	public string RemotePath
	{
		get
		{
			return this.remotePath;
		}
		set
		{
			this.remotePath = value;
		}
	}

	public string LocalPath
	{
		get
		{
			return this.localPath;
		}
		set
		{
			this.localPath = value;
		}
	}

	public string TargetPath => IsUpload ? this.remotePath : this.localPath;

	/// <summary>
	/// The item and both paths are set in one call so that they always describe the same file. The
	/// path properties can still be changed separately afterwards.
	/// </summary>
	public void SetCurrentItem(FileSystemItem item, string remotePath, string localPath)
	{
		this.currentItem = item;
		this.remotePath = remotePath;
		this.localPath = localPath;
	}

	/// <summary>
	/// `MemberwiseClone` copies the counters by value, so a clone is unaffected by later counter
	/// updates on this instance. `CurrentItem` and `UserState` are references shared with the
	/// original.
	/// </summary>
	public TransferState Clone()
	{
		return (TransferState)MemberwiseClone();
	}
}
