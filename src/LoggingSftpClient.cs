/*
 * Wraps a file system rooted at a sub-path so that each operation first asks the host whether the
 * account may perform it, then runs it on the inner file system inside the session's scope and
 * writes an info log line with the outcome. CheckAccess maps the path and raises the host's
 * authenticating event, and any exception there counts as a refusal and ends in an access-denied
 * error. Opened files and directory listings come back in nested wrappers. These keep entering the
 * same session scope, count bytes or items, and on disposal log the close and report transfer
 * sizes to the host.
 */
using System;
using Rebex;
using Rebex.Net;

internal class LoggingSftpClient : IFileSystem
{
	private readonly ProtocolHost host;

	private readonly ThreadSession session;

	private readonly SubPathFileSystem fileSystem;

	private readonly UserHomeAccount account;

	private readonly ISshTransport logger;

	private readonly bool showHiddenFiles;

	private readonly ActionFlags infoFlags;

	public LoggingSftpClient(ProtocolHost host, ThreadSession session, IFileSystem inner, string rootPath, UserHomeAccount account, ISshTransport logger)
	{
		this.host = host;
		this.session = session;
		this.account = account;
		this.logger = logger;
		showHiddenFiles = host.Options2.ShowHiddenFiles;
		// With RequireListPermissionForInfo set, item info requests need Browse rights; otherwise
		// they need Download rights.
		infoFlags = host.Options2.RequireListPermissionForInfo ? ActionFlags.Browse : ActionFlags.Download;
		// The sub-path file system is built inside the session scope, like every later call made
		// on it.
		using (this.session.EnterScope())
		{
			fileSystem = new SubPathFileSystem(rootPath, inner);
		}
	}

	/// <summary>
	/// Maps an outcome to one of two result strings that fill the log lines below.
	/// </summary>
	internal static string ResultText(bool success)
	{
		return success ? StringLookup.GetString(106932) : StringLookup.GetString(106940);
	}

	/// <summary>
	/// Throws an access-denied error unless the host's authenticating event allows these flags on
	/// this path. A failure while mapping the path or raising the event is logged and treated as a
	/// refusal, so an error never grants access.
	/// </summary>
	private void CheckAccess(string path, ActionFlags flags, FileActionKind kind)
	{
		bool allowed;
		try
		{
			MappedPath entry = fileSystem.CreateEntry(path);
			allowed = host.RaiseAuthenticating(session, account, entry, flags, kind);
		}
		catch (Exception ex)
		{
			logger.Log(LogLevel.Off, StringLookup.GetString(106924), new object[] { ex });
			allowed = false;
		}
		if (!allowed)
		{
			throw new ErrorCodeException(ErrorKind.AccessDenied);
		}
	}

	/// <summary>
	/// Passes the bytes read from a closed stream to the host; failures are only logged, so stream
	/// disposal never throws from here.
	/// </summary>
	private void ReportRequestReceived(string path, long length)
	{
		try
		{
			MappedPath entry = fileSystem.CreateEntry(path);
			host.RaiseRequestReceived(session, account, entry, length);
		}
		catch (Exception ex)
		{
			logger.Log(LogLevel.Off, StringLookup.GetString(106924), new object[] { ex });
		}
	}

	/// <summary>
	/// Same as above for bytes written; failures are only logged.
	/// </summary>
	private void ReportResponseSent(string path, long length)
	{
		try
		{
			MappedPath entry = fileSystem.CreateEntry(path);
			host.RaiseResponseSent(session, account, entry, length);
		}
		catch (Exception ex)
		{
			logger.Log(LogLevel.Off, StringLookup.GetString(106924), new object[] { ex });
		}
	}

	IFileWriter IFileSystem.EnumerateItems(string path, string pattern)
	{
		using (session.EnterScope())
		{
			// success stays false if the check or the listing throws, so the finally block logs a
			// failure while the exception still propagates.
			bool success = false;
			try
			{
				CheckAccess(path, ActionFlags.Browse, FileActionKind.ListDirectory);
				IFileWriter listing = fileSystem.EnumerateItems(path, pattern);
				success = true;
				// The listing is wrapped so hidden items can be filtered and the item count logged
				// on disposal.
				return new TrackedDirectory(this, listing, path);
			}
			finally
			{
				logger.Log(LogLevel.Info, StringLookup.GetString(107076), new object[] { path, ResultText(success) });
			}
		}
	}

	/// <summary>
	/// A file that the open may create or truncate is checked as an upload with Create; the wrapper
	/// reports the bytes moved when it is disposed.
	/// </summary>
	IFileStream IFileSystem.OpenFile(string path, Operation mode, OpenFlags2 access)
	{
		using (session.EnterScope())
		{
			// isNew is true for any mode other than OpenExisting, except that OpenOrCreate and
			// Append count as new only when the item does not exist yet. For example, Append on an
			// existing file gives false, and Append on a missing one gives true.
			bool isNew = mode != Operation.OpenExisting && (mode != Operation.OpenOrCreate && mode != Operation.Append || fileSystem.GetItemInfo(path) == null);
			// Writing needs Upload rights, and a file that will be created also needs Create.
			if ((access & OpenFlags2.Write) != 0 || isNew)
			{
				CheckAccess(path, isNew ? ActionFlags.Upload | ActionFlags.Create : ActionFlags.Upload, FileActionKind.OpenFile);
			}
			// Read access is checked separately, so a read-write open must pass both checks.
			if ((access & OpenFlags2.Read) != 0)
			{
				CheckAccess(path, ActionFlags.Download, FileActionKind.OpenFile);
			}
			IFileStream stream = fileSystem.OpenFile(path, mode, access);
			// isNew is passed on so a newly created file is reported to the host even if nothing
			// is written.
			return new TrackedRemoteStream(this, stream, path, isNew);
		}
	}

	void IFileSystem.CreateDirectory(string path)
	{
		using (session.EnterScope())
		{
			bool success = false;
			try
			{
				CheckAccess(path, ActionFlags.Create, FileActionKind.CreateDirectory);
				fileSystem.CreateDirectory(path);
				success = true;
			}
			finally
			{
				logger.Log(LogLevel.Info, StringLookup.GetString(107010), new object[] { path, ResultText(success) });
			}
		}
	}

	void IFileSystem.DeleteFile(string path)
	{
		using (session.EnterScope())
		{
			bool success = false;
			try
			{
				CheckAccess(path, ActionFlags.Delete, FileActionKind.DeleteFile);
				fileSystem.DeleteFile(path);
				success = true;
			}
			finally
			{
				logger.Log(LogLevel.Info, StringLookup.GetString(107043), new object[] { path, ResultText(success) });
			}
		}
	}

	void IFileSystem.DeleteDirectory(string path)
	{
		using (session.EnterScope())
		{
			bool success = false;
			try
			{
				CheckAccess(path, ActionFlags.Delete, FileActionKind.DeleteDirectory);
				fileSystem.DeleteDirectory(path);
				success = true;
			}
			finally
			{
				logger.Log(LogLevel.Info, StringLookup.GetString(107204), new object[] { path, ResultText(success) });
			}
		}
	}

	ItemInfo IFileSystem.GetItemInfo(string path)
	{
		using (session.EnterScope())
		{
			ItemInfo info = null;
			bool success = false;
			try
			{
				CheckAccess(path, infoFlags, FileActionKind.GetInfo);
				info = fileSystem.GetItemInfo(path);
				success = true;
			}
			finally
			{
				// A lookup that succeeds but returns null is logged with its own result string
				// rather than as success.
				string result = success && info == null ? StringLookup.GetString(107242) : ResultText(success);
				logger.Log(LogLevel.Info, StringLookup.GetString(107232), new object[] { path, result });
			}
			return info;
		}
	}

	void IFileSystem.SetItemInfo(string path, ItemInfo info)
	{
		using (session.EnterScope())
		{
			// Here the check runs before the try block, so a refusal throws without writing a log
			// line.
			CheckAccess(path, ActionFlags.Upload, FileActionKind.SetInfo);
			bool success = false;
			try
			{
				fileSystem.SetItemInfo(path, info);
				success = true;
			}
			finally
			{
				logger.Log(LogLevel.Info, StringLookup.GetString(107199), new object[] { path, ResultText(success) });
			}
		}
	}

	void IFileSystem.CopyItem(string source, string target)
	{
		using (session.EnterScope())
		{
			bool success = false;
			try
			{
				// The target is checked as an upload that creates, then the source as a download.
				CheckAccess(target, ActionFlags.Upload | ActionFlags.Create, FileActionKind.OpenFile);
				CheckAccess(source, ActionFlags.Download, FileActionKind.OpenFile);
				fileSystem.CopyItem(source, target);
				success = true;
			}
			finally
			{
				logger.Log(LogLevel.Info, StringLookup.GetString(107358), new object[] { source, target, ResultText(success) });
			}
		}
	}

	void IFileSystem.MoveItem(string source, string target)
	{
		using (session.EnterScope())
		{
			bool success = false;
			try
			{
				// With no authenticating handlers the checks and the extra item lookup are
				// skipped.
				if (host.HasAuthenticatingHandlers)
				{
					ItemInfo info = fileSystem.GetItemInfo(source);
					// A directory move is checked as creating the target directory and deleting
					// the source. Anything else, including a missing source, is checked as a file
					// upload plus delete.
					if (info != null && info.ItemType == Rebex.IO.ItemType.Directory)
					{
						CheckAccess(target, ActionFlags.Create, FileActionKind.CreateDirectory);
						CheckAccess(source, ActionFlags.Delete, FileActionKind.DeleteDirectory);
					}
					else
					{
						CheckAccess(target, ActionFlags.Upload | ActionFlags.Create, FileActionKind.OpenFile);
						CheckAccess(source, ActionFlags.Delete, FileActionKind.DeleteFile);
					}
				}
				fileSystem.MoveItem(source, target);
				success = true;
			}
			finally
			{
				logger.Log(LogLevel.Info, StringLookup.GetString(107329), new object[] { source, target, ResultText(success) });
			}
		}
	}

	PathSyntax IFileSystem.GetPathSyntax()
	{
		return fileSystem.GetPathSyntax();
	}

	/// <summary>
	/// Lets the nested wrappers enter the owner's session scope and log through its logger.
	/// </summary>
	private IDisposable EnterScope()
	{
		return session.EnterScope();
	}

	private void Log(LogLevel level, string format, params object[] args)
	{
		logger.Log(level, format, args);
	}

	private class TrackedRemoteStream : IFileStream, IFileOptions
	{
		private LoggingSftpClient owner;

		private readonly IFileStream inner;

		private readonly string path;

		private long bytesWritten;

		/// <summary>
		/// Nullable so a stream that was never read reports nothing; one Read call, even one
		/// returning zero bytes, makes it non-null.
		/// </summary>
		private long? bytesRead;

		private readonly bool isNew;

		public IFileStream Inner => inner;

		public string Path => path;

		public TrackedRemoteStream(LoggingSftpClient owner, IFileStream inner, string path, bool isNew)
		{
			this.owner = owner;
			this.inner = inner;
			this.path = path;
			this.isNew = isNew;
		}

		public int Read(byte[] buffer, int offset, int count)
		{
			using (owner.EnterScope())
			{
				count = inner.Read(buffer, offset, count);
				// count now holds the bytes actually read, not the bytes requested.
				bytesRead = bytesRead.GetValueOrDefault() + count;
				return count;
			}
		}

		public void Write(byte[] buffer, int offset, int count)
		{
			using (owner.EnterScope())
			{
				inner.Write(buffer, offset, count);
				bytesWritten += count;
			}
		}

		public long Seek(Origin origin, long offset)
		{
			using (owner.EnterScope())
			{
				return inner.Seek(origin, offset);
			}
		}

		public void SetItemInfo(ItemInfo info)
		{
			using (owner.EnterScope())
			{
				bool success = false;
				try
				{
					inner.SetItemInfo(info);
					success = true;
				}
				finally
				{
					owner.Log(LogLevel.Info, StringLookup.GetString(107199), path, ResultText(success));
				}
			}
		}

		/// <summary>
		/// The close is logged whether or not inner disposal throws. The host reports run only when
		/// disposal succeeds and disposing is true.
		/// </summary>
		public void Dispose3(bool disposing)
		{
			bool success = false;
			try
			{
				using (owner.EnterScope())
				{
					inner.Dispose3(disposing);
				}
				success = true;
			}
			finally
			{
				owner.Log(LogLevel.Info, StringLookup.GetString(107363), path, ResultText(success));
			}
			if (!disposing)
			{
				return;
			}
			if (bytesRead.HasValue)
			{
				owner.ReportRequestReceived(path, bytesRead.Value);
			}
			// A new file is reported even with zero bytes, so an empty upload is reported with
			// length 0.
			if (isNew || bytesWritten > 0)
			{
				owner.ReportResponseSent(path, bytesWritten);
			}
		}

		public void Flush()
		{
			inner.Flush();
		}
	}

	private class TrackedDirectory : IFileWriter, IFileOptions
	{
		private readonly LoggingSftpClient owner;

		private readonly IFileWriter inner;

		private readonly string path;

		/// <summary>
		/// Counts every item the inner listing returns, including hidden ones that ReadNext skips.
		/// </summary>
		private int itemCount;

		public string Path => path;

		public TrackedDirectory(LoggingSftpClient owner, IFileWriter inner, string path)
		{
			this.owner = owner;
			this.inner = inner;
			this.path = path;
		}

		public void SetItemInfo(ItemInfo info)
		{
			using (owner.EnterScope())
			{
				bool success = false;
				try
				{
					inner.SetItemInfo(info);
					success = true;
				}
				finally
				{
					owner.Log(LogLevel.Info, StringLookup.GetString(107199), path, ResultText(success));
				}
			}
		}

		/// <summary>
		/// Loops past hidden items unless ShowHiddenFiles is set, and returns null once the inner
		/// listing ends.
		/// </summary>
		public ItemInfo ReadNext()
		{
			bool showHidden = owner.showHiddenFiles;
			using (owner.EnterScope())
			{
				while (true)
				{
					ItemInfo item = inner.ReadNext();
					if (item == null)
					{
						return null;
					}
					itemCount++;
					if (showHidden || (item.Flags & Permission.Hidden) == 0)
					{
						return item;
					}
				}
			}
		}

		public void Dispose3(bool disposing)
		{
			bool success = false;
			try
			{
				using (owner.EnterScope())
				{
					inner.Dispose3(disposing);
				}
				success = true;
			}
			finally
			{
				// The last argument is empty when the count is exactly one and a looked-up string
				// otherwise.
				owner.Log(LogLevel.Info, StringLookup.GetString(107274), path, ResultText(success), itemCount, itemCount == 1 ? "" : StringLookup.GetString(29617));
			}
		}
	}
}
