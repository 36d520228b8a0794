/*
 * Writes log text to files through a per-path shared writer, and supplies the stream, file-system
 * and path helpers used when transfers and deletions walk a file tree. Each FileLogger normalizes
 * its path into a key and joins a static pool of LogFileWriter objects. All loggers for the same
 * key share one append-mode stream, and a reference count held under the pool lock decides when it
 * closes. RequestItem.ParsePath turns a user path into a PathFilter root plus include mask and
 * sets the IsRecursive and IsPartial flags. It leans on OperationCodes.NormalizePath and
 * ReplaceRepeatedly to do so. PendingItem and FileItem then carry each discovered item, and its
 * link history, through the traversal.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using Rebex;

/// <summary>
/// Loggers whose paths resolve to the same key share one LogFileWriter from sharedWriters, and each
/// instance holds exactly one reference to it until it is disposed.
/// </summary>
class FileLogger : LogWriterBase
{
    /// <summary>
    /// Kept as the caller passed it and returned unchanged by FilePath; the pool key is derived
    /// separately in the constructor.
    /// </summary>
    readonly string path;
    /// <summary>
    /// Set to null by Dispose, and IsDisposed and WriteRaw both test for that null.
    /// </summary>
    LogFileWriter fileWriter;
    public FileLogger(string path)
        : this(path, LogLevel.Info)
    {
    }

    public FileLogger(string path, LogLevel level)
    {
        // Validation runs before the pool is touched, so a rejected path never creates or
        // references a shared writer.
        if (path == null)
            throw new ArgumentNullException("path");
        if (path.Length == 0)
            throw new ArgumentException("Path cannot be the empty string (\"\").", "path");
        this.path = path;
        Level = level;
        // The key is the full path, lowercased with the invariant culture except on the compact
        // platform, so "C:\Logs\A.log" and "c:\logs\a.log" share one writer there; on the compact
        // platform the two would get separate writers.
        string pathKey = FileHelper.ResolveFullPath(this.path);
        if (!CoreUtilities.IsCompactPlatform)
            pathKey = pathKey.ToLower(CultureInfo.InvariantCulture);
        // Locking the static dictionary makes the lookup, the add and the reference increment
        // atomic with Dispose's release and remove.
        lock (sharedWriters)
        {
            if (!sharedWriters.TryGetValue(pathKey, out fileWriter))
            {
                // The new writer starts with one reference, so the creating logger must not call
                // AddReference.
                fileWriter = new LogFileWriter(pathKey, path);
                sharedWriters.Add(pathKey, fileWriter);
                // Only the logger that creates the writer can emit the header and LogCreation, and
                // only if its own level is not Off; later loggers sharing the writer never repeat
                // it, and the header is written without a flush.
                if (Level != LogLevel.Off)
                {
                    fileWriter.WriteText(StringUtilities.Format("\r\n\r\nLogging started: {0}{1}", new object[] { DateTime.Now, Environment.NewLine }), false);
                    LogCreation();
                }
            }
            else
            {
                // The counter is a plain int with no internal locking; it stays consistent only
                // because every increment and decrement happens inside the sharedWriters lock.
                fileWriter.AddReference();
            }
        }
    }

    public string FilePath { get { return path; } }
    /// <summary>
    /// Returns the same value as FilePath and is hidden from designers and IntelliSense.
    /// </summary>
    [Obsolete("The Filename property has been deprecated. Please use the Path property instead.")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Browsable(false)]
    public string LegacyFilePath { get { return path; } }

    /// <summary>
    /// Disposed state is derived from the shared-writer field rather than from a separate flag.
    /// </summary>
    protected override bool IsDisposed
    {
        get { return fileWriter == null; }
    }

    /// <summary>
    /// Runs under the pool lock so releasing the last reference, removing the key and closing the
    /// writer cannot interleave with a constructor reusing the same entry. Disposing twice is a
    /// no-op because fileWriter is already null.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        LogFileWriter d;
        lock (sharedWriters)
        {
            d = fileWriter;
            if (d == null)
            {
                return;
            }
            fileWriter = null;
            // When the last reference goes, the key is removed as well as the writer closed, so
            // the next constructor for that path opens a fresh writer instead of finding a closed
            // one. The finalizer also comes through here, so a logger that is never disposed still
            // releases its reference when collected.
            if (d.ReleaseReference() == 0)
            {
                sharedWriters.Remove(d.FileKey);
                d.CloseWriter();
            }
        }
    }

    protected override void WriteRaw(string text)
    {
        // The field is read once into a local so that a Dispose running on another thread cannot
        // null it between the check and the call.
        LogFileWriter d = fileWriter;
        if (d == null)
        {
            throw new ObjectDisposedException(GetType().Name);
        }
        // Every log entry is flushed immediately, unlike the start-up header.
        d.WriteText(text, true);
    }

    ~FileLogger()
    {
        Dispose(false);
    }

    /// <summary>
    /// Static, so every FileLogger in the process draws from the same pool; keys are the normalized
    /// paths built in the constructor.
    /// </summary>
    private readonly static Dictionary<string, LogFileWriter> sharedWriters = new Dictionary<string, LogFileWriter>();

    /// <summary>
    /// Owns one file stream and its writer; writeLock serializes text from all loggers sharing it,
    /// while the reference count is left to callers holding the pool lock.
    /// </summary>
    private class LogFileWriter
    {
        readonly object writeLock = new object();
        readonly string key;
        readonly Stream stream;
        readonly TextWriter writer;
        int references;

        public string FileKey { get { return key; } }

        public int AddReference()
        {
            references++;
            return references;
        }

        public int ReleaseReference()
        {
            references--;
            return references;
        }

        public LogFileWriter(string key, string path)
        {
            this.key = key;
            this.references = 1;
            // Opens in append mode with FileShare.ReadWrite, so existing content is kept and other
            // readers or writers can open the file while it is logged to.
            this.stream = FileHelper.OpenFileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            // A UTF-8 encoding without a preamble means appending to an existing file never
            // inserts a byte order mark in the middle of it.
            this.writer = new StreamWriter(this.stream, new UTF8Encoding(false));
        }

        /// <summary>
        /// The flush flag lets the header be written without flushing, while WriteRaw always passes
        /// true.
        /// </summary>
        public void WriteText(string text, bool flush)
        {
            lock (writeLock)
            {
                writer.Write(text);
                if (flush)
                    writer.Flush();
            }
        }

        public void CloseWriter()
        {
            // Closing the StreamWriter also closes the stream, after which CanWrite is false, so a
            // second call does nothing.
            if (stream.CanWrite)
            {
                writer.Close();
            }
        }
    }
}

/// <summary>
/// Routes Dispose(true) through the ReleaseResources hook before the base Stream disposal, so
/// derived classes release their resources by overriding that one method.
/// </summary>
abstract class StreamBase : Stream
{
    /// <summary>
    /// Releases any managed or unmanaged resources.
    /// </summary>
    protected virtual void ReleaseResources()
    {
    }

    /// <summary>
    /// Stream.Close calls Dispose(true), so this also runs ReleaseResources.
    /// </summary>
    public void CloseStream()
    {
        base.Close();
    }

    protected override void Dispose(bool disposing)
    {
        // On the finalizer path (disposing false) the hook is skipped, leaving managed objects
        // untouched.
        if (disposing) ReleaseResources();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Object cannot be instantiated publicly. Only descendant can be instantiated.
    /// </summary>
    protected StreamBase() { }
}

/// <summary>
/// Forwards every operation straight to the inner stream with no buffer of its own, while keeping
/// its own position counter that seeks may move past the end.
/// </summary>
class BufferedStreamWrapper : StreamBase
{
    private readonly Stream innerStream;
    private readonly bool ownsInner;

    /// <summary>
    /// Position returns this cached value, not the inner stream's position; reads, writes, seeks
    /// and the Position setter keep it updated.
    /// </summary>
    private long position;

    public BufferedStreamWrapper(Stream sourceStream, bool ownsStream)
    {
        if (sourceStream == null)
            throw new ArgumentNullException("sourceStream");

        innerStream = sourceStream;
        // Reading the inner Position here means a stream whose Position getter throws, commonly a
        // non-seekable one, makes the constructor throw.
        position = innerStream.Position;
        ownsInner = ownsStream;
    }

    public override bool CanRead { get { return innerStream.CanRead; } }

    public override bool CanSeek { get { return innerStream.CanSeek; } }

    public override bool CanWrite { get { return innerStream.CanWrite; } }

    public override long Length { get { return innerStream.Length; } }

    /// <summary>
    /// After assigning, the setter reads the inner position back, so the cache matches what the
    /// inner stream actually accepted.
    /// </summary>
    public override long Position { get { return position; } set { innerStream.Position = value; position = innerStream.Position; } }

    internal Stream InnerStream { get { return innerStream; } }

    /// <summary>
    /// The end-of-stream result of -1 does not advance the position.
    /// </summary>
    public override int ReadByte() { int b = innerStream.ReadByte(); if (b != -1) position++; return b; }

    public override void Flush()
    {
        innerStream.Flush();
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        // Item1 and Item2 drive the inner seek and Item3 is the logical position. For example,
        // with Length 100, Seek(200, Begin) leaves the inner stream at its end but records 200,
        // and a later Read returns 0.
        var sso = ResolveSeek(offset, origin);

        innerStream.Seek(sso.Item1, sso.Item2);
        position = sso.Item3;

        return position;
    }

    public override void SetLength(long value)
    {
        innerStream.SetLength(value);
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        // Past the end, 0 is returned without calling the inner stream; a position exactly equal
        // to Length still reaches the inner Read.
        if (!IsWithinLength(position))
            return 0;

        int read = innerStream.Read(buffer, offset, count);
        position += read;
        return read;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        innerStream.Write(buffer, offset, count);
        // Advances by the full count requested, on the basis that the inner Write consumes all of
        // it.
        position += count;
    }

    protected override void ReleaseResources()
    {
        base.ReleaseResources();
        // The inner stream is disposed only when the wrapper was constructed with ownsStream true;
        // otherwise the caller keeps ownership.
        if (ownsInner)
            innerStream.Dispose();
    }

    [System.Diagnostics.Conditional("DEBUG")]
    void CheckPosition()
    {
        IsWithinLength(position);
    }

    /// <summary>
    /// Length is read from the inner stream on each call, so growth of the inner stream is seen
    /// immediately.
    /// </summary>
    private bool IsWithinLength(long pos) { return pos <= Length; }

    private System.Tuple<long, SeekOrigin, long> ResolveSeek(long offset, SeekOrigin origin)
    {
        var pos = ComputePosition(offset, origin);
        // A target beyond Length becomes a seek of 0 from End, which clamps the inner stream to
        // its end while the logical position keeps the requested value.
        if (!IsWithinLength(pos))
            return System.Tuple.Create(0L, SeekOrigin.End, pos);
        else
            return System.Tuple.Create(pos, SeekOrigin.Begin, pos);
    }

    private long ComputePosition(long offset, SeekOrigin origin)
    {
        long pos = position;
        // An origin outside the three handled values leaves the target at the current position.
        switch (origin)
        {
            case SeekOrigin.Begin: pos = offset; break;
            case SeekOrigin.Current: pos += offset; break;
            case SeekOrigin.End: pos = Length + offset; break;
        }

        return pos;
    }
}

/// <summary>
/// Declares the abstract file-system operations and shares static helpers for checking open
/// arguments and building ErrorCodeException instances.
/// </summary>
abstract class FileSystemBase : IFileSystem
{
    public abstract IFileWriter EnumerateItems(string path, string value);
    public abstract IFileStream OpenFile(string path, Operation mode, OpenFlags2 access);
    public abstract void CreateDirectory(string path);
    public abstract void DeleteFile(string path);
    public abstract void DeleteDirectory(string path);
    public abstract ItemInfo GetItemInfo(string path);
    public abstract void CopyItem(string oldPath, string newPath);
    public abstract void MoveItem(string oldPath, string newPath);
    public abstract void SetItemInfo(string path, ItemInfo from);
    public abstract PathSyntax GetPathSyntax();

    /// <summary>
    /// Only the five listed Operation values and the three listed OpenFlags2 values pass; the mode
    /// is checked first, so when both are invalid the mode error is the one thrown.
    /// </summary>
    internal static void ValidateOpenMode(Operation mode, OpenFlags2 acc)
    {
        switch (mode)
        {
            case Operation.Append:
            case Operation.CreateTruncate:
            case Operation.CreateNew:
            case Operation.OpenExisting:
            case Operation.OpenOrCreate:
                break;
            default:
                throw new ErrorCodeException(ErrorKind.InputOutputError, "Invalid FileMode passed.");
        }
        switch (acc)
        {
            case OpenFlags2.Read:
            case OpenFlags2.Write:
            case OpenFlags2.ReadWrite:
                break;
            default:
                throw new ErrorCodeException(ErrorKind.InputOutputError, "Invalid mode passed.");
        }
    }

    internal static Exception CreateException(ErrorKind error)
    {
        return new ErrorCodeException(error);
    }
    internal static Exception CreateExceptionWithInner(ErrorKind error, Exception inner)
    {
        return new ErrorCodeException(error, inner);
    }
    /// <summary>
    /// Each listed kind maps to fixed English text; any other kind, including Unsupported, yields
    /// "Unknown error".
    /// </summary>
    internal static string GetErrorMessage(ErrorKind error)
    {
        switch (error)
        {
            case ErrorKind.ConnectionClosed: return "Connection closed";
            case ErrorKind.ConnectionAborted: return "Connection aborted";
            case ErrorKind.SocketTimeout: return "Socket connection timeout";
            case ErrorKind.ConnectionFailed: return "Connection failed";
            case ErrorKind.AuthenticationFailed: return "Authentication failed";
            case ErrorKind.PathTooLong: return "Path is too long";
            case ErrorKind.NotFound: return "Resource not found";
            case ErrorKind.AlreadyExists: return "Resource already exists";
            case ErrorKind.AccessDenied: return "Access denied";
            case ErrorKind.InvalidData: return "Invalid data";
            case ErrorKind.InputOutputError: return "I/O operation failed";
            case ErrorKind.InvalidPath: return "File name is invalid";
            case ErrorKind.InvalidParameter: return "Invalid argument";
            case ErrorKind.CommandExecutionFailed: return "Command execution failed";
            default: return "Unknown error";
        }
    }

    protected FileSystemBase() { }
}

/// <summary>
/// Keeps the access flags given at construction so derived streams can reject reads or writes that
/// the open mode did not grant.
/// </summary>
abstract class HandleStream : IFileStream, IFileOptions
{
    OpenFlags2 access;

    public abstract int Read(byte[] buffer, int offset, int count);

    public abstract void Write(byte[] buffer, int offset, int count);

    public abstract long Seek(Origin origin, long offset);

    public abstract void SetItemInfo(ItemInfo info);

    public abstract void Dispose3(bool value);

    public abstract void Flush();

    protected HandleStream(OpenFlags2 acc)
    {
        access = acc;
    }

    public void RequireReadAccess()
    {
        CheckReadAccess(access);
    }

    public void RequireWriteAccess()
    {
        CheckWriteAccess(access);
    }

    public static void CheckReadAccess(OpenFlags2 acc)
    {
        // This is a bit test, so any flag value containing the Read bit passes, not only Read
        // itself.
        if ((acc & OpenFlags2.Read) == 0)
            throw new ErrorCodeException(ErrorKind.Unsupported, "Read operation is not supported.");
    }

    public static void CheckWriteAccess(OpenFlags2 acc)
    {
        if ((acc & OpenFlags2.Write) == 0)
            throw new ErrorCodeException(ErrorKind.Unsupported, "Write operation is not supported.");
    }

    public bool AllowsWrite { get { return (access & OpenFlags2.Write) != 0; } }

    /// <summary>
    /// Simply forwards to Dispose3(true), so what this does is decided by the derived class.
    /// </summary>
    public void EnableAutoFlush()
    {
        Dispose3(true);
    }
}

internal static class OperationCodes
{
    /// <summary>
    /// Nothing becomes 0, the default value of the target enum, rather than a named member; any
    /// unlisted step throws ArgumentException.
    /// </summary>
    public static Rebex.IO.TraversingState ToTraversingState(TransferStep state)
    {
        switch (state)
        {
            case TransferStep.Nothing: return 0;
            case TransferStep.hierarchyRetrieving: return Rebex.IO.TraversingState.HierarchyRetrieving;
            case TransferStep.hierarchyRetrieved: return Rebex.IO.TraversingState.HierarchyRetrieved;
            case TransferStep.directoryRetrieving: return Rebex.IO.TraversingState.DirectoryRetrieving;
            case TransferStep.directoryRetrieved: return Rebex.IO.TraversingState.DirectoryRetrieved;
            default: throw new ArgumentException("Unsupported state.", "state");
        }
    }

    /// <summary>
    /// fileProcessing and directoryProcessing are shared with the transfer mapping below but map to
    /// the delete-specific members here; unlisted steps fall out of the switch and throw.
    /// </summary>
    public static Rebex.IO.DeleteProgressState ToDeleteProgressState(TransferStep progressState)
    {
        switch (progressState)
        {
            case TransferStep.Nothing:
                return 0;
            case TransferStep.fileProcessing:
                return Rebex.IO.DeleteProgressState.FileDeleting;
            case TransferStep.fileDeleted:
                return Rebex.IO.DeleteProgressState.FileDeleted;
            case TransferStep.directoryDeleted:
                return Rebex.IO.DeleteProgressState.DirectoryDeleted;
            case TransferStep.directoryProcessing:
                return Rebex.IO.DeleteProgressState.DirectoryProcessing;
            case TransferStep.Completed:
                return Rebex.IO.DeleteProgressState.DeleteCompleted;
        }
        throw new ArgumentException("Unsupported state.", "progressState");
    }

    public static Rebex.IO.TransferProgressState ToTransferProgressState(TransferStep progressState)
    {
        switch (progressState)
        {
            case TransferStep.Nothing:
                return 0;
            case TransferStep.fileProcessing:
                return Rebex.IO.TransferProgressState.FileTransferring;
            case TransferStep.fileTransferred:
                return Rebex.IO.TransferProgressState.FileTransferred;
            case TransferStep.dataBlockProcessed:
                return Rebex.IO.TransferProgressState.DataBlockProcessed;
            case TransferStep.directoryProcessing:
                return Rebex.IO.TransferProgressState.DirectoryProcessing;
            case TransferStep.Completed:
                return Rebex.IO.TransferProgressState.TransferCompleted;
        }
        throw new ArgumentException("Unsupported state.", "progressState");
    }

    /// <summary>
    /// Repeats Replace until a pass leaves the length unchanged, so collapses that create new
    /// matches are caught: "a///b" with "//" to "/" gives "a//b", then "a/b", then stops. With
    /// equal-length values, as in ParsePath's backslash to slash, one pass suffices.
    /// </summary>
    public static string ReplaceRepeatedly(string s, string oldValue, string newValue)
    {
        string tmp = s.Replace(oldValue, newValue);
        while (tmp.Length != s.Length)
        {
            //loops until tmp are equal to the original s
            s = tmp;
            tmp = s.Replace(oldValue, newValue);
        }
        return s;
    }

    public static bool StartsWithAny(string s, params char[] chars)
    {
        // An empty string returns false instead of indexing position 0.
        if (s.Length == 0)
            return false;
        return IsCharAtIndexIn(s, 0, chars);
    }

    public static bool EndsWithAny(string s, params char[] chars)
    {
        if (s.Length == 0)
            return false;
        return IsCharAtIndexIn(s, s.Length - 1, chars);
    }

    public static bool IsCharAtIndexIn(string s, int index, params char[] chars)
    {
        // There is no bounds check, so index must be inside s.
        return Array.IndexOf(chars, s[index]) != -1;
    }

    /// <summary>
    /// Rewrites every separator to separators[0]: with {'/', '\\'}, "a\\b/" becomes "a/b/". The
    /// path and the separators must be non-empty, because both the first separator and the last
    /// character are indexed.
    /// </summary>
    public static string NormalizePath(string path, char[] separators, bool allowDriveLetter, out bool directory, out bool mustExist)
    {
        char separator = separators[0];
        foreach (char other in separators)
            if (other != separator)
                path = path.Replace(other, separator);
        // A drive-relative form such as "C:" or "C:foo" is resolved through
        // FileHelper.ResolveFullPath, and any remainder is joined with Path.Combine; "C:\\..."
        // already has a separator after the colon and is left as is.
        if (allowDriveLetter && path.Length > 1 && char.IsLetter(path[0]) && path[1] == CoreUtilities.VolumeSeparator)
        {
            if (path.Length == 2)
            {
                path = FileHelper.ResolveFullPath(path);
            }
            else if (path[2] != separator)
            {
                path = Path.Combine(FileHelper.ResolveFullPath(path.Substring(0, 2)), path.Remove(0, 2));
            }
        }
        // The returned path keeps its trailing separator; trimming is used only to classify it.
        directory = path[path.Length - 1] == separator;
        string trimmed = path.Trim(separator);

        // mustExist is true for ".", "..", or a path ending in a separator followed by "." or
        // ".."; for example "dir/.." gives true, while "/" trims to empty and gives false with
        // directory true.
        switch (trimmed.Length)
        {
            case 0:
                mustExist = false;
                break;
            case 1:
                mustExist = trimmed[0] == '.';
                break;
            case 2:
                mustExist = trimmed.Equals("..", StringComparison.Ordinal);
                break;
            default:
                mustExist = trimmed.EndsWith(separator + ".", StringComparison.Ordinal) || trimmed.EndsWith(separator + "..", StringComparison.Ordinal);
                break;
        }

        return path;
    }

    /// <summary>
    /// Applies no drive-letter handling and treats a trailing separator or a dot ending as a
    /// directory.
    /// </summary>
    public static bool IsNormalizedDirectory(string path, char[] separators)
    {
        bool directory, mustExist;
        NormalizePath(path, separators, false, out directory, out mustExist);
        return directory || mustExist;
    }

    /// <summary>
    /// Compares the first wildcard position with the index found for the last separator, so only
    /// wildcards in a directory segment give true; a path with no wildcard gives false.
    /// </summary>
    public static bool HasWildcardBeforeSeparator(string path, char[] separators)
    {
        int wildcardIndex = path.IndexOfAny(CoreUtilities.WildcardChars);
        if (wildcardIndex >= 0)
        {
            int separatorIndex = StringUtilities.LastIndexOfAny(path, separators);
            return wildcardIndex < separatorIndex;
        }
        return false;
    }
}

/// <summary>
/// Holds the PathFilter that ParsePath builds from a user path, along with the IsRecursive and
/// IsPartial flags derived from the path's shape, the option kind and the transfer action.
/// </summary>
abstract class RequestItem
{
    PathFilter fileSystem;
    string baseDirectory;
    public bool IsRecursive;
    public bool IsPartial;
    public string SourcePattern;
    public string TargetPath;
    public RequestItemOptions Options = new RequestItemOptions();
    bool isLocal;

    protected abstract char[] SeparatorChars { get; }
    protected abstract string RootPath { get; }
    public bool IsLocal { get { return isLocal; } private set { isLocal = value; } }

    /// <summary>
    /// Falls back to the filter's RootPath while unset; assigning null restores that fallback.
    /// </summary>
    public string BaseDirectory { get { return baseDirectory ?? fileSystem.RootPath; } set { baseDirectory = value; } }

    public PathFilter PathInfo { get { return fileSystem; } }

    protected RequestItem(PathFilter fileSystem)
    {
        this.fileSystem = fileSystem;
    }

    /// <summary>
    /// This constructor leaves the filter null, so ParsePath must run before BaseDirectory's
    /// fallback or IsMatch is used.
    /// </summary>
    protected RequestItem(bool isLocal)
    {
        IsLocal = isLocal;
    }

    public bool IsMatch(string path, char[] pathSeparators, ItemKind caseAction)
    {
        // Only lengths are compared, so path is assumed to begin with BaseDirectory; anything no
        // longer than the base is treated as the base itself, and for traversed directories that
        // base is tested as ".".
        if (path.Length <= BaseDirectory.Length)
        {
            switch (caseAction)
            {
                case ItemKind.File:
                case ItemKind.Directory:
                    return true;
                case ItemKind.TraversedDirectory:
                    return this.fileSystem.MatchesPath(".", caseAction);
                default:
                    throw ExceptionFactory.ArgumentOutOfRange("caseAction", caseAction, "InternalProcessing");
            }
        }

        // With base "/data", the path "/data/logs/a.txt" becomes "logs/a.txt" before matching.
        var relativePath = path.Substring(BaseDirectory.Length).TrimStart(pathSeparators);
        return this.fileSystem.MatchesPath(relativePath, caseAction);
    }

    protected void ParsePath(string path, ItemInfo2 caseAction, Rebex.IO.TransferAction transferAction)
    {
        char[] pathSeparators = GetSeparators(transferAction);
        string p;
        bool mustExist, directory;
        // Drive letters are honoured only when uploading, the one action whose paths are local.
        p = OperationCodes.NormalizePath(path, pathSeparators, transferAction == Rebex.IO.TransferAction.Uploading, out directory, out mustExist);

        switch (caseAction) {
            case ItemInfo2.Recursive:
            case ItemInfo2.MatchFilesDeep:
                // For example, "dir/" or "dir/.." with either option throws, because these options
                // need a final segment to use as the mask.
                if(directory || mustExist) 
                    throw new ArgumentException("option C cannot be used with directory or relative path.", "path");
                      break;
        }
        p = OperationCodes.ReplaceRepeatedly(p, @"\", "/");
        fileSystem = new PathFilter(p, pathSeparators);
        int wildcardIndex = path.IndexOfAny(CoreUtilities.WildcardChars);
        if (wildcardIndex >= 0)
        {
            int lastIndexOfSeparator = p.LastIndexOf(pathSeparators[0]);
            string itemName;
            if (lastIndexOfSeparator < 0)
            {
                itemName = p;
                p = ".";
            }
            else
            {
                if (wildcardIndex < lastIndexOfSeparator)
                    throw new ArgumentException(@"File path cannot contain path to program file with backslash.", "path");
                itemName = p.Substring(lastIndexOfSeparator + 1);
                if (lastIndexOfSeparator == 0)
                    p = p.Substring(0, 1);
                else
                    p = p.Substring(0, lastIndexOfSeparator);
            }
            fileSystem.RootPath = p;
            fileSystem.AddIncludeMode(itemName, caseAction);
            // For a non-recursive local upload or download, directories are excluded so the mask
            // matches files only.
            if ((caseAction == ItemInfo2.NonRecursive) && IsLocal && (transferAction == Rebex.IO.TransferAction.Uploading || transferAction == Rebex.IO.TransferAction.Downloading))
            {
                fileSystem.MatchDirectories = false;
            }
            return;
        }
        // Without a wildcard the whole path becomes the root, and the option decides the include
        // mask and the flags.
        switch (caseAction)
        {
            case ItemInfo2.NonRecursive:
                switch (transferAction)
                {
                    case Rebex.IO.TransferAction.Uploading:
                    case Rebex.IO.TransferAction.Downloading:
                        if (IsLocal)
                        {
                            fileSystem.AddIncludeMode(@".", ItemInfo2.NonRecursive);
                            fileSystem.MatchDirectories = false;
                        }
                        // A plain name such as "logs", with no trailing separator or dot ending,
                        // is marked recursive; "logs/" is not.
                        if (!mustExist && !directory)
                        {
                            IsRecursive = true;
                        }
                        // Dot paths leave IsPartial at its prior value; otherwise any path other
                        // than the root is partial.
                        if (mustExist)
                        {
                            break;
                        }
                        IsPartial = !IsRoot(p, transferAction);
                        break;
                    case Rebex.IO.TransferAction.Deleting:
                        // For deletion, both the root and dot paths count as complete rather than
                        // partial.
                        IsPartial = !IsRoot(p, transferAction) && !mustExist;
                        if (mustExist || directory)
                        {
                            break;
                        }
                        IsRecursive = true;
                        break;
                    case Rebex.IO.TransferAction.Listing:
                        if (IsLocal)
                        {
                            fileSystem.AddIncludeMode(@".", ItemInfo2.NonRecursive);
                        }
                        else
                        {
                            // Remote listings are always partial, whatever the path.
                            IsPartial = true;
                        }
                        if (mustExist || directory)
                        {
                            break;
                        }
                        IsRecursive = true;
                        break;
                    default:
                        throw ExceptionFactory.ArgumentOutOfRange("transferAction", transferAction, "TransferAction");
                }
                return;
            case ItemInfo2.MatchFilesShallow:
                // The "." include is added for every action under this option, before the action
                // is checked.
                fileSystem.AddIncludeMode(@".", ItemInfo2.MatchFilesShallow);
                switch (transferAction)
                {
                    case Rebex.IO.TransferAction.Uploading:
                    case Rebex.IO.TransferAction.Downloading:
                        if (!mustExist && !directory)
                        {
                            IsRecursive = true;
                        }
                        if (mustExist)
                        {
                            break;
                        }
                        IsPartial = !IsRoot(p, transferAction);
                        break;
                    case Rebex.IO.TransferAction.Deleting:
                        IsPartial = !IsRoot(p, transferAction) && !mustExist;
                        if (mustExist || directory)
                        {
                            break;
                        }
                        IsRecursive = true;
                        break;
                    case Rebex.IO.TransferAction.Listing:
                        if (mustExist || directory)
                        {
                            break;
                        }
                        IsRecursive = true;
                        break;
                    default:
                        throw ExceptionFactory.ArgumentOutOfRange("transferAction", transferAction, "TransferAction");
                }
                return;
            // The last segment becomes the mask and the rest the root, as in the wildcard split
            // but without the wildcard check: "data/logs" gives root "data" and mask "logs", and
            // "logs" gives root ".".
            case ItemInfo2.Recursive:
            case ItemInfo2.MatchFilesDeep:
                int folderIndexOfSeparator = p.LastIndexOf(pathSeparators[0]);
                if (folderIndexOfSeparator < 0)
                {
                    fileSystem.RootPath = ".";
                    fileSystem.AddIncludeMode(p, caseAction);
                    return;
                }
                if (folderIndexOfSeparator == 0)
                {
                    fileSystem.RootPath = p.Substring(0, 1);
                }
                else
                {
                    fileSystem.RootPath = p.Substring(0, folderIndexOfSeparator);
                }
                fileSystem.AddIncludeMode(p.Substring(folderIndexOfSeparator + 1), caseAction);
                return;
            default:
                throw ExceptionFactory.ArgumentOutOfRange("caseAction", caseAction, "InternalProcessing");
        }
    }

    /// <summary>
    /// For uploads, a lone primary separator counts as root; otherwise the resolved full path must
    /// equal its own Path.GetPathRoot result. Other actions compare ordinally with the subclass
    /// RootPath, with no trimming.
    /// </summary>
    bool IsRoot(string path, Rebex.IO.TransferAction transferAction)
    {
        switch (transferAction)
        {
            case Rebex.IO.TransferAction.Uploading:
                if (path.Length == 1 && path[0] == CoreUtilities.PrimarySeparator)
                {
                    return true;
                }
                path = FileHelper.ResolveFullPath(path);
                return path == Path.GetPathRoot(path);
            default:
                return path == RootPath;
        }
    }

    /// <summary>
    /// Uploads use the local DirectorySeparators; every other action uses the subclass's
    /// separators.
    /// </summary>
    protected char[] GetSeparators(Rebex.IO.TransferAction action)
    {
        if (action != Rebex.IO.TransferAction.Uploading)
            return SeparatorChars;
        return CoreUtilities.DirectorySeparators;
    }
}

/// <summary>
/// Pairs a FileItem with the RequestItem that produced it and carries traversal flags plus a
/// pattern string that builds up link paths for cycle checks.
/// </summary>
class PendingItem
{
    /// <summary>
    /// TerminatePattern appends this marker at most once.
    /// </summary>
    const char PatternTerminator = '\uffff';
    RequestItem item;
    FileItem file;
    string targetPath;
    string pattern;
    public bool ListingSkipped;
    public bool Skipped;
    public bool Visited;
    public int ProcessedIndex;

    public FileItem CurrentItem { get { return file; } }
    public RequestItem PathFilter { get { return item; } }
    public string CurrentPath { get { return file.Path; } }
    public string TargetPath { get { return targetPath; } set { targetPath = value; } }
    public string Pattern { get { return pattern; } }

    public PendingItem(FileItem file, RequestItem item, string pattern)
    {
        this.file = file;
        this.item = item;
        this.pattern = pattern;
    }

    public bool Matches(char[] pathSeparator, ItemKind caseAction)
    {
        return item.IsMatch(file.Path, pathSeparator, caseAction);
    }

    public void ReplaceItem(FileItem link)
    {
        file = link;
        // Only a link replacement can seed the pattern, and only when none is set, so the first
        // link path seen is the one kept.
        if (link.IsLink == false)
            return;
        if (pattern == null)
            pattern = link.Path;
    }

    /// <summary>
    /// The pattern must already be non-null; trailing separators are trimmed first, so "a/b/"
    /// becomes "a/b" followed by the marker.
    /// </summary>
    public void TerminatePattern(char[] separators)
    {
        pattern = pattern.TrimEnd(separators);
        if (pattern.Length > 0)
        {
            if (pattern[pattern.Length - 1] == PatternTerminator)
                return;
        }
        pattern += PatternTerminator;
    }

    /// <summary>
    /// Reports a cycle when the last segment recurs with identical spacing twice before it. For
    /// "/x/a/x/a/x" with the last separator at 8, the segment "/x" is found at 4 and at 0, and both
    /// repeats equal "/x/a", so the result is true.
    /// </summary>
    public bool MatchesLastSegment(char[] separators)
    {
        int lastSeparator = (StringUtilities.LastIndexOfAny(pattern, separators));
        if (lastSeparator > 0)
        {
            string lastSegment = pattern.Substring(lastSeparator);
            string head = pattern.Substring(0, lastSeparator);

            int previousIndex = head.LastIndexOf(lastSegment, StringComparison.Ordinal);

            // A previous occurrence at index 0 is rejected, because an earlier repeat is still
            // needed in front of it.
            if (previousIndex <= 0)
            {
                return false;
            }

            string lastRepeat = head.Substring(previousIndex);
            string earlierHead = head.Substring(0, previousIndex);

            int earlierIndex = earlierHead.LastIndexOf(lastSegment, StringComparison.Ordinal);

            if (earlierIndex < 0)
            {
                return false;
            }

            string earlierRepeat = earlierHead.Substring(earlierIndex);
            if (lastRepeat == earlierRepeat)
            {
                return true;
            }
            return false;
        }
        return false;
    }

    public override string ToString()
    {
        return file.Path;
    }
}

/// <summary>
/// A list of RequestItem with a shortcut constructor for the common single-item case.
/// </summary>
class TransferItemCollection : List<RequestItem>
{
    public TransferItemCollection() { }
    public TransferItemCollection(RequestItem item) { Add(item); }
}

namespace Rebex.IO
{
    /// <summary>
    /// Timestamp properties forward to protected getters, so derived classes supply only the
    /// getters; each value is nullable.
    /// </summary>
    [Serializable]
    internal abstract class FileSystemItem
    {
        public abstract long Length { get; }
        protected abstract DateTime? GetLastWriteTime();
        protected abstract DateTime? GetLastAccessTime();
        protected abstract DateTime? GetCreationTime();
        public abstract bool IsFile { get; }
        public abstract bool IsDirectory { get; }
        public abstract bool IsLink { get; }
        public abstract string Name { get; }
        public abstract string Path { get; }

        public DateTime? LastWriteTime { get { return GetLastWriteTime(); } }
        public DateTime? LastAccessTime { get { return GetLastAccessTime(); } }
        public DateTime? CreationTime { get { return GetCreationTime(); } }

        protected FileSystemItem() { }
    }
}

/// <summary>
/// Wraps another item and reports the name and path it was given, while size, kind and timestamps
/// come from the wrapped item.
/// </summary>
class FileItem : Rebex.IO.FileSystemItem
{
    Rebex.IO.FileSystemItem item;
    string name;
    string path;
    Rebex.IO.FileSystemItem link;

    public FileItem(Rebex.IO.LocalItem lit) : this(lit, lit.Name, lit.FullPath) { }

    public FileItem(Rebex.IO.FileSystemItem item, string name, string path)
    {
        this.item = item;
        this.name = name;
        this.path = path;
    }

    public static FileItem CreateFromPath(string path)
    {
        // The path serves as both name and path of the wrapper and of the created item.
        return new FileItem(ItemFactory.CreateItem(path, path), path, path);
    }

    public Rebex.IO.FileSystemItem WrappedItem { get { return item; } }
    /// <summary>
    /// True only when the wrapped item is an ItemFactory instance.
    /// </summary>
    public bool IsVirtual { get { return item is ItemFactory; } }
    public Rebex.IO.FileSystemItem LinkTarget { get { return link; } set { link = value; } }
    public override string Name { get { return name; } }
    public override string Path { get { return path; } }
    /// <summary>
    /// An item counts as a link if the wrapped item is one, or once a LinkTarget has been assigned.
    /// </summary>
    public override bool IsLink { get { return item.IsLink || LinkTarget != null; } }
    public override long Length { get { return item.Length; } }
    public override bool IsFile { get { return item.IsFile; } }
    public override bool IsDirectory { get { return item.IsDirectory; } }
    protected override DateTime? GetLastWriteTime() { return item.LastWriteTime; }
    protected override DateTime? GetLastAccessTime() { return item.LastAccessTime; }
    protected override DateTime? GetCreationTime() { return item.CreationTime; }
    public override string ToString() { return path; }
}


class TransferException : Exception
{
    /// <summary>
    /// Reuses the inner exception's message; a null ex throws NullReferenceException when Message
    /// is read.
    /// </summary>
    public TransferException(Exception ex) : this(ex.Message, ex) { }
    public TransferException(string message, Exception ex) : base(message, ex) { }
}
