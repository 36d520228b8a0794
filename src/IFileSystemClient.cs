/*
 * Declares the contract for a remote file-system session: connecting, logging in, disconnecting
 * and keeping alive, querying paths and items, opening streams, transferring whole files or
 * ranges, copying, moving and listing, plus events for problems, traversal, transfer and delete
 * progress, and listed items. Most operations come in a blocking form and a Task-returning form
 * that takes an optional state object. Implementations are disposable and expose connection
 * settings as properties. The interface itself cannot enforce an order of calls; IsConnected and
 * IsAuthenticated are the members that report how far a session has got.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Rebex.IO;
using Rebex.Net;

internal interface IFileSystemClient : IDisposable
{
	void Connect();

	IClientOptions Session { get; }

	void Reconnect();

	Rebex.ILogWriter Logger { get; set; }

	void Login(string userName, string password);

	string Host { get; }

	string Banner { get; }

	int Port { get; }

	/// <summary>
	/// Encoding, BufferSize, RetryCount, ChunkSize, Options and Logger have setters, so callers can
	/// change them on a live instance; the interface states no rule for when a change takes effect.
	/// </summary>
	System.Text.Encoding Encoding { get; set; }

	bool IsConnected { get; }

	bool IsAuthenticated { get; }

	int BufferSize { get; set; }

	int RetryCount { get; set; }

	int ChunkSize { get; set; }

	Toggle Options { get; set; }

	void Disconnect();

	void KeepAlive();

	string ResolvePath(string path);

	void CreateDirectory(string path);

	void DeleteDirectory(string path);

	void RenameItem(string fromPath, string toPath);

	void SetModifiedTime(string path, DateTime time);

	void DeleteFile(string path);

	void ListEntries(string path, ItemInfo2 info);

	void ListEntries(PathFilter filter);

	bool Exists(string path);

	bool IsDirectory(string path);

	string GetWorkingDirectory();

	DateTime GetModifiedTime(string path);

	long GetFileSize(string path);

	FileSystemItem GetItem(string path, bool resolveLinks);

	Stream OpenRead(string path);

	/// <summary>
	/// These overloads take the same SeekOrigin and long offset pair that Stream.Seek uses; because
	/// offsets are long, positions past int.MaxValue (2,147,483,647) can be given.
	/// </summary>
	Stream OpenRead(string path, SeekOrigin origin, long offset);

	Stream OpenWrite(string path);

	Stream OpenWrite(string path, SeekOrigin origin, long offset);

	long Download(string remotePath, Stream output);

	long Download(string remotePath, string localPath);

	long Download(string remotePath, Stream output, long remoteOffset);

	/// <summary>
	/// Download takes remoteOffset before localOffset, but the local-path Upload below takes
	/// localOffset before remoteOffset; all are long, so two swapped arguments still compile.
	/// </summary>
	long Download(string remotePath, string localPath, long remoteOffset, long localOffset);

	long Upload(Stream input, string remotePath);

	long Upload(string localPath, string remotePath);

	/// <summary>
	/// Only the Upload overloads that take offsets also take a length; the Download overloads with
	/// offsets have no length parameter.
	/// </summary>
	long Upload(Stream input, string remotePath, long remoteOffset, long length);

	long Upload(string localPath, string remotePath, long localOffset, long remoteOffset, long length);

	void CopyFile(string sourcePath, string targetPath);

	void CopyFile(string sourcePath, string targetPath, ItemInfo2 info);

	/// <summary>
	/// Result and Mode are passed together in the five-argument CopyFile and MoveFile overloads, in
	/// both the path and the PathFilter forms, and in their async versions.
	/// </summary>
	void CopyFile(string sourcePath, string targetPath, ItemInfo2 info, Result result, Mode mode);

	void CopyFile(PathFilter filter, string targetPath);

	void CopyFile(PathFilter filter, string targetPath, Result result, Mode mode);

	void MoveFile(string sourcePath, string targetPath);

	void MoveFile(string sourcePath, string targetPath, ItemInfo2 info);

	void MoveFile(string sourcePath, string targetPath, ItemInfo2 info, Result result, Mode mode);

	void MoveFile(PathFilter filter, string targetPath);

	void MoveFile(PathFilter filter, string targetPath, Result result, Mode mode);

	FileSystemItemCollection GetItems();

	FileSystemItemCollection GetItems(string path);

	FileSystemItemCollection ListItems(string path);

	FileSystemItemCollection ListItems(string path, ItemInfo2 info);

	FileSystemItemCollection ListItems(PathFilter filter);

	string[] ListNames();

	string[] ListNames(string path);

	string[] ListFileNames();

	string[] ListFileNames(string path);

	/// <summary>
	/// All events use EventHandler&lt;T&gt;, so each handler gets the sender plus a typed arguments
	/// object.
	/// </summary>
	event EventHandler<ProblemDetectedEventArgs> ProblemDetected;

	event EventHandler<TraversingEventArgs> Traversing;

	event EventHandler<TransferProgressChangedEventArgs> TransferProgressChanged;

	event EventHandler<DeleteProgressChangedEventArgs> DeleteProgressChanged;

	HashComputer BeginTransfer(string path, Rebex.Security.Cryptography.HashingAlgorithmId algorithm);

	HashComputer BeginTransfer(string path, Rebex.Security.Cryptography.HashingAlgorithmId algorithm, long offset, long length);

	event EventHandler<ListItemReceivedEventArgs> ListItemReceived;

	/// <summary>
	/// Optional parameter defaults bind at the call site from the declared type. A call through
	/// this interface that omits state therefore passes null, whatever default an implementation
	/// declares.
	/// </summary>
	Task ConnectAsync(object state = null);

	Task LoginAsync(string userName, string password, object state = null);

	Task DisconnectAsync(object state = null);

	Task<string> ResolvePathAsync(string path, object state = null);

	Task CreateDirectoryAsync(string path, object state = null);

	Task DeleteDirectoryAsync(string path, object state = null);

	Task RenameItemAsync(string fromPath, string toPath, object state = null);

	Task SetModifiedTimeAsync(string path, DateTime time, object state = null);

	Task DeleteFileAsync(string path, object state = null);

	Task ListEntriesAsync(string path, ItemInfo2 info, object state = null);

	Task ListEntriesAsync(PathFilter filter, object state = null);

	Task<bool> ExistsAsync(string path, object state = null);

	Task<bool> IsDirectoryAsync(string path, object state = null);

	Task<string> GetWorkingDirectoryAsync(object state = null);

	Task<DateTime> GetModifiedTimeAsync(string path, object state = null);

	Task<long> GetFileSizeAsync(string path, object state = null);

	Task<FileSystemItem> GetItemAsync(string path, bool resolveLinks, object state = null);

	Task<Stream> OpenReadAsync(string path, SeekOrigin origin, long offset, object state = null);

	Task<Stream> OpenWriteAsync(string path, SeekOrigin origin, long offset, object state = null);

	Task<long> DownloadAsync(string remotePath, Stream output, object state = null);

	Task<long> DownloadAsync(string remotePath, Stream output, long remoteOffset, object state = null);

	Task<long> DownloadAsync(string remotePath, string localPath, object state = null);

	Task<long> DownloadAsync(string remotePath, string localPath, long remoteOffset, long localOffset, object state = null);

	Task<long> UploadAsync(Stream input, string remotePath, object state = null);

	Task<long> UploadAsync(Stream input, string remotePath, long remoteOffset, long length, object state = null);

	Task<long> UploadAsync(string localPath, string remotePath, object state = null);

	Task<long> UploadAsync(string localPath, string remotePath, long localOffset, long remoteOffset, long length, object state = null);

	Task CopyFileAsync(string sourcePath, string targetPath, ItemInfo2 info, Result result, Mode mode, object state = null);

	Task CopyFileAsync(PathFilter filter, string targetPath, Result result, Mode mode, object state = null);

	Task MoveFileAsync(string sourcePath, string targetPath, ItemInfo2 info, Result result, Mode mode, object state = null);

	Task MoveFileAsync(PathFilter filter, string targetPath, Result result, Mode mode, object state = null);

	Task<FileSystemItemCollection> GetItemsAsync(string path, ItemInfo2 info, object state = null);

	Task<FileSystemItemCollection> GetItemsAsync(PathFilter filter, object state = null);

	Task<FileSystemItemCollection> ListItemsAsync(object state = null);

	Task<string[]> GetNamesAsync(object state = null);

	Task<string[]> ListFileNamesAsync(object state = null);

	Task<FileSystemItemCollection> ListItemsAsync(string path, object state = null);

	Task<string[]> GetNamesAsync(string path, object state = null);

	Task<string[]> ListFileNamesAsync(string path, object state = null);
}
