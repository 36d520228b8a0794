/*
 * Holds the details of one transfer problem exactly as the constructor receives them and exposes
 * each through a read-only getter. Reaction and NewName are the only fields that stay writable
 * after construction, so they are the only way a handler's answer travels back to the caller.
 */
using System;
using Rebex.IO;

/// <summary>
/// A problem met by a transfer batch, handed to the problem handler. The handler sets Reaction
/// (one of PossibleReactions; it starts as the default reaction) and, for Rename, NewName.
/// </summary>
internal class ProblemReport
{
	private readonly FileItem item;

	private readonly Exception exception;

	private readonly TransferAction action;

	private readonly TransferProblemType problemType;

	private readonly string localPath;

	private readonly LocalItem localItem;

	private readonly string remotePath;

	private readonly FileSystemItem remoteItem;

	private readonly BatchProblemReactions possibleReactions;

	private readonly char[] invalidCharacters;

	private readonly Priority? itemOptions;

	private readonly object userState;

	public BatchProblemReactions Reaction;

	/// <summary>
	/// The constructor never sets this, so it stays null until a handler assigns it.
	/// </summary>
	public string NewName;

	public ProblemReport(FileItem item, Exception exception, TransferAction action, TransferProblemType problemType, string localPath, LocalItem localItem, string remotePath, FileSystemItem remoteItem, BatchProblemReactions defaultReaction, BatchProblemReactions possibleReactions, char[] invalidCharacters, Priority? itemOptions, object userState)
	{
		this.item = item;
		this.exception = exception;
		this.action = action;
		this.problemType = problemType;
		this.localPath = localPath;
		this.localItem = localItem;
		this.remotePath = remotePath;
		this.remoteItem = remoteItem;
		this.Reaction = defaultReaction;
		this.possibleReactions = possibleReactions;
		// The caller's array is stored as it is, not copied.
		this.invalidCharacters = invalidCharacters;
		this.itemOptions = itemOptions;
		this.userState = userState;
	}

	public FileItem Item => this.item;

	public Exception Exception => this.exception;

	public TransferAction Action => this.action;

	public TransferProblemType ProblemType => this.problemType;

	public string LocalPath => this.localPath;

	public LocalItem LocalItem => this.localItem;

	public string RemotePath => this.remotePath;

	public FileSystemItem RemoteItem => this.remoteItem;

	public BatchProblemReactions PossibleReactions => this.possibleReactions;

	/// <summary>
	/// Hands out the stored array itself, so changing its elements changes what every later reader
	/// of this report sees.
	/// </summary>
	public char[] InvalidCharacters => this.invalidCharacters;

	/// <summary>
	/// Null when the caller passed no value.
	/// </summary>
	public Priority? ItemOptions => this.itemOptions;

	public object UserState => this.userState;
}
