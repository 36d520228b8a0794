/// <summary>
/// Implements the file-system abstraction on the local disk through System.IO. Each public
/// operation rejects a null path, calls the matching System.IO member and passes any exception
/// through ConvertException, so callers see ErrorCodeException kinds such as NotFound, PathNotFound
/// or InvalidPath rather than framework exceptions. Metadata for files and directories is built by
/// CreateItemInfo. A directory listing is handed out as a DirectoryEntryEnumerator that yields two
/// synthetic entries for the directory itself before the real ones, and an opened file is wrapped
/// in a FileStreamAdapter that checks disposal and access before its calls.
/// </summary>
internal class LocalFileSystem : FileSystemBase
{
	public override IFileWriter EnumerateItems(string path, string filter)
	{
		if (path == null)
		{
			throw new System.ArgumentNullException(StringLookup.GetString(8526));
		}
		// A null or empty filter falls back to a default pattern from the string table.
		if (filter == null || filter.Length == 0)
		{
			filter = StringLookup.GetString(48888);
		}
		System.IO.FileSystemInfo entry = GetDirectoryInfo(path);
		if (!entry.Exists)
		{
			throw FileSystemBase.CreateException(ErrorKind.PathNotFound);
		}
		// Both synthetic entries are built from the listed directory's own info with different
		// name overrides, so they share its times and attributes.
		ItemInfo self = CreateItemInfo(entry, StringLookup.GetString(18389));
		ItemInfo parent = CreateItemInfo(entry, StringLookup.GetString(48700));
		LocalFileSystem.DirectoryEntryEnumerator result = null;
		try
		{
			// Without HasRuntimeType the listing is lazy and file-system errors can surface while
			// iterating; the enumerator's constructor advances once inside this try, so an error
			// on the first entry is converted here and later ones in ReadNext.
			if (!CoreUtilities.HasRuntimeType)
			{
				result = new LocalFileSystem.DirectoryEntryEnumerator(self, parent, System.IO.Directory.EnumerateFileSystemEntries(path, filter));
			}
			else
			{
				result = new LocalFileSystem.DirectoryEntryEnumerator(self, parent, System.IO.Directory.GetFileSystemEntries(path, filter));
			}
		}
		catch (System.Exception originalException)
		{
			throw ConvertException(originalException);
		}
		return result;
	}

	public override IFileStream OpenFile(string path, Operation mode, OpenFlags2 access)
	{
		if (path == null)
		{
			throw new System.ArgumentNullException(StringLookup.GetString(8526));
		}
		FileSystemBase.ValidateOpenMode(mode, access);
		OpenFlags2 fileAccess;
		System.IO.FileStream nativeStream;
		IFileStream result;
		try
		{
			fileAccess = access;
			// System.IO.File.Open rejects read-only access with a mode that creates or truncates,
			// so such requests are widened to read-write for the native open. The adapter still
			// receives the requested access rather than the widened one for its own checks.
			if ((access & OpenFlags2.ReadWrite) == OpenFlags2.Read)
			{
				switch (mode)
				{
				case Operation.CreateNew:
				case Operation.CreateTruncate:
				case Operation.TruncateExisting:
					fileAccess = OpenFlags2.ReadWrite;
					break;
				}
			}
			nativeStream = System.IO.File.Open(path, (System.IO.FileMode)mode, (System.IO.FileAccess)fileAccess);
			result = new LocalFileSystem.FileStreamAdapter(nativeStream, access);
		}
		catch (System.Exception originalException)
		{
			throw ConvertException(originalException);
		}
		return result;
	}

	public override void CreateDirectory(string path)
	{
		if (path == null)
		{
			throw new System.ArgumentNullException(StringLookup.GetString(8526));
		}
		try
		{
			System.IO.Directory.CreateDirectory(path);
		}
		catch (System.Exception originalException)
		{
			throw ConvertException(originalException);
		}
	}

	public override void DeleteDirectory(string path)
	{
		if (path == null)
		{
			throw new System.ArgumentNullException(StringLookup.GetString(8526));
		}
		try
		{
			System.IO.Directory.Delete(path);
		}
		catch (System.Exception originalException)
		{
			throw ConvertException(originalException);
		}
	}

	public override void DeleteFile(string path)
	{
		if (path == null)
		{
			throw new System.ArgumentNullException(StringLookup.GetString(8526));
		}
		// Existence is checked first because System.IO.File.Delete does not throw for a missing
		// file; this way a missing path reports NotFound.
		System.IO.FileInfo entry = GetFileInfo(path);
		if (!entry.Exists)
		{
			throw FileSystemBase.CreateException(ErrorKind.NotFound);
		}
		try
		{
			System.IO.File.Delete(path);
		}
		catch (System.Exception originalException)
		{
			throw ConvertException(originalException);
		}
	}

	public override ItemInfo GetItemInfo(string path)
	{
		return TryGetItemInfo(path);
	}

	/// <summary>
	/// Static so the directory enumerator can reuse it. A path is tried as a file first and then as
	/// a directory; when neither exists the result is null rather than an exception.
	/// </summary>
	internal static ItemInfo TryGetItemInfo(string path)
	{
		if (path == null)
		{
			throw new System.ArgumentNullException(StringLookup.GetString(8526));
		}
		System.IO.FileInfo fi = GetFileInfo(path);
		System.IO.FileSystemInfo fsi = fi;
		if (!fsi.Exists)
		{
			fsi = GetDirectoryInfo(path);
			if (!fsi.Exists)
			{
				return null;
			}
		}
		return CreateItemInfo(fsi, null);
	}

	private static ItemInfo CreateItemInfo(System.IO.FileSystemInfo fsi, string nameOverride)
	{
		Rebex.IO.ItemType? itemType = fsi is System.IO.FileInfo ? Rebex.IO.ItemType.File : Rebex.IO.ItemType.Directory;
		// Only six attribute bits are kept, and their values are cast directly to Permission.
		Permission? attributes = (Permission)(fsi.Attributes & (System.IO.FileAttributes.ReadOnly | System.IO.FileAttributes.Hidden | System.IO.FileAttributes.System | System.IO.FileAttributes.Archive | System.IO.FileAttributes.SparseFile | System.IO.FileAttributes.ReparsePoint));
		string name = nameOverride;
		if (nameOverride == null)
		{
			name = fsi.Name;
		}
		long? size;
		// Size is reported for files only; a directory gets null.
		if (!(fsi is System.IO.FileInfo))
		{
			size = null;
		}
		else
		{
			size = ((System.IO.FileInfo)fsi).Length;
		}
		return new ItemInfo(itemType, attributes, name, size, fsi.CreationTime, fsi.LastWriteTime, fsi.LastAccessTime);
	}

	public override void SetItemInfo(string path, ItemInfo fse)
	{
		if (path == null)
		{
			throw new System.ArgumentNullException(StringLookup.GetString(8526));
		}
		// An existing directory is accepted but left unchanged; only a path that is neither file
		// nor directory raises PathNotFound.
		System.IO.FileInfo fi = GetFileInfo(path);
		if (!fi.Exists)
		{
			System.IO.DirectoryInfo di = GetDirectoryInfo(path);
			if (di.Exists)
			{
				return;
			}
			throw FileSystemBase.CreateException(ErrorKind.PathNotFound);
		}
		// Each time is written only when its bit is set in Fields, so an ItemInfo carrying just
		// ModificationTime changes the last write time alone.
		if ((fse.Fields & (Flags2.CreationTime | Flags2.ModificationTime | Flags2.AccessTime)) != 0)
		{
			if ((fse.Fields & Flags2.AccessTime) != 0)
			{
				fi.LastAccessTime = fse.Accessed;
			}
			if ((fse.Fields & Flags2.ModificationTime) != 0)
			{
				fi.LastWriteTime = fse.Modified;
			}
			if ((fse.Fields & Flags2.CreationTime) != 0)
			{
				fi.CreationTime = fse.Created;
			}
		}
		if ((fse.Fields & Flags2.Size) != 0)
		{
			try
			{
				// The size is applied by opening the file and calling SetLength, which truncates
				// or extends it to fse.Size.
				using (System.IO.FileStream fileStream = System.IO.File.Open(path, System.IO.FileMode.Open))
				{
					fileStream.SetLength(fse.Size);
				}
			}
			catch (System.Exception originalException)
			{
				throw ConvertException(originalException);
			}
		}
	}

	public override void CopyItem(string sourcePath, string destinationPath)
	{
		if (sourcePath == null)
		{
			throw new System.ArgumentNullException(StringLookup.GetString(36873));
		}
		if (destinationPath == null)
		{
			throw new System.ArgumentNullException(StringLookup.GetString(36926));
		}
		try
		{
			// A directory source is refused with NotSupportedException, but since it is thrown
			// inside the try it reaches the caller through ConvertException as an Unknown error
			// with it as the inner exception. File.Copy is called without overwrite, so an
			// existing destination also fails.
			if (System.IO.Directory.Exists(sourcePath))
			{
				throw new System.NotSupportedException(StringLookup.GetString(36915));
			}
			System.IO.File.Copy(sourcePath, destinationPath);
		}
		catch (System.Exception originalException)
		{
			throw ConvertException(originalException);
		}
	}

	public override void MoveItem(string sourcePath, string destinationPath)
	{
		if (sourcePath == null)
		{
			throw new System.ArgumentNullException(StringLookup.GetString(36873));
		}
		if (destinationPath == null)
		{
			throw new System.ArgumentNullException(StringLookup.GetString(36926));
		}
		try
		{
			// System.IO.Directory.Move also moves a single file, so this one call serves files and
			// directories.
			System.IO.Directory.Move(sourcePath, destinationPath);
		}
		catch (System.Exception originalException)
		{
			throw ConvertException(originalException);
		}
	}

	public override PathSyntax GetPathSyntax()
	{
		bool isInSandbox = true;
		return new PathSyntax(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.VolumeSeparatorChar, false, isInSandbox, CoreUtilities.GetInvalidPathChars());
	}

	/// <summary>
	/// Invalid path syntax, reported by the FileInfo constructor as NotSupportedException or
	/// ArgumentException, becomes InvalidPath; anything else goes through ConvertException.
	/// </summary>
	private static System.IO.FileInfo GetFileInfo(string path)
	{
		try
		{
			return new System.IO.FileInfo(path);
		}
		catch (System.NotSupportedException)
		{
			throw new ErrorCodeException(ErrorKind.InvalidPath);
		}
		catch (System.ArgumentException)
		{
			throw new ErrorCodeException(ErrorKind.InvalidPath);
		}
		catch (System.Exception originalException)
		{
			throw ConvertException(originalException);
		}
	}

	private static System.IO.DirectoryInfo GetDirectoryInfo(string path)
	{
		try
		{
			return new System.IO.DirectoryInfo(path);
		}
		catch (System.NotSupportedException)
		{
			throw new ErrorCodeException(ErrorKind.InvalidPath);
		}
		catch (System.ArgumentException)
		{
			throw new ErrorCodeException(ErrorKind.InvalidPath);
		}
		catch (System.Exception originalException)
		{
			throw ConvertException(originalException);
		}
	}

	/// <summary>
	/// Maps a framework exception to an ErrorCodeException. For an ArgumentException it throws
	/// instead of returning, so a caller's own throw of the result is not reached in that case; the
	/// error is InvalidPath only when the parameter name equals the one used in this class's
	/// null-path checks.
	/// </summary>
	private static System.Exception ConvertException(System.Exception originalException)
	{
		System.ArgumentException ex = originalException as System.ArgumentException;
		if (ex != null)
		{
			if (ex.ParamName == StringLookup.GetString(8526))
			{
				throw FileSystemBase.CreateException(ErrorKind.InvalidPath);
			}
			throw new ErrorCodeException(ErrorKind.Unknown, 0, StringLookup.GetString(37068), originalException);
		}
		// FileNotFoundException, DirectoryNotFoundException, DriveNotFoundException and
		// PathTooLongException all derive from IOException, so they must be tested before the
		// IOException case or they would all become Unknown.
		if (originalException is System.IO.FileNotFoundException)
		{
			return FileSystemBase.CreateException(ErrorKind.NotFound);
		}
		if (originalException is System.IO.DirectoryNotFoundException)
		{
			return FileSystemBase.CreateException(ErrorKind.PathNotFound);
		}
		if (originalException is System.IO.DriveNotFoundException)
		{
			return FileSystemBase.CreateException(ErrorKind.InvalidPath);
		}
		if (originalException is System.IO.PathTooLongException)
		{
			return FileSystemBase.CreateException(ErrorKind.InvalidPath);
		}
		if (originalException is System.IO.IOException)
		{
			return new ErrorCodeException(ErrorKind.Unknown, 0, StringLookup.GetString(37114), originalException);
		}
		return new ErrorCodeException(ErrorKind.Unknown, 0, StringLookup.GetString(37114), originalException);
	}

	/// <summary>
	/// Yields the self entry, then the parent entry, then each listed path. An entry removed after
	/// listing comes back null from TryGetItemInfo and is skipped, since null marks the end.
	/// </summary>
	private class DirectoryEntryEnumerator : IFileWriter, IFileOptions
	{
		private System.Collections.Generic.IEnumerator<string> entries;

		private ItemInfo self;

		private ItemInfo parent;

		/// <summary>
		/// True while entries.Current holds a path not yet returned; the constructor primes it so
		/// NextPath can read one entry ahead.
		/// </summary>
		private bool hasCurrent;

		public DirectoryEntryEnumerator(ItemInfo self, ItemInfo parent, System.Collections.Generic.IEnumerable<string> entries)
		{
			this.self = self;
			this.parent = parent;
			this.entries = entries.GetEnumerator();
			hasCurrent = this.entries.MoveNext();
		}

		private string NextPath()
		{
			// Dispose3 sets entries to null, so any read after disposal fails here.
			if (entries == null)
			{
				throw new System.ObjectDisposedException(GetType().FullName);
			}
			if (!hasCurrent)
			{
				return null;
			}
			string current = entries.Current;
			hasCurrent = entries.MoveNext();
			return current;
		}

		public ItemInfo ReadNext()
		{
			ItemInfo item = self;
			if (item != null)
			{
				self = null;
				return item;
			}
			item = parent;
			if (item != null)
			{
				parent = null;
				return item;
			}
			string path = null;
			do
			{
				try
				{
					path = NextPath();
				}
				catch (System.Exception originalException)
				{
					throw LocalFileSystem.ConvertException(originalException);
				}
				if (path == null)
				{
					return null;
				}
				item = LocalFileSystem.TryGetItemInfo(path);
			}
			while (item == null);
			return item;
		}

		public void SetItemInfo(ItemInfo fse)
		{
		}

		public void Dispose3(bool disposing)
		{
			if (entries != null)
			{
				entries.Dispose();
				entries = null;
			}
		}
	}

	private class FileStreamAdapter : HandleStream
	{
		private System.IO.FileStream nativeStream;

		public FileStreamAdapter(System.IO.FileStream nativeStream, OpenFlags2 mode)
			: base(mode)
		{
			this.nativeStream = nativeStream;
		}

		/// <summary>
		/// Flush(true) pushes buffered data through to the disk before closing; nulling the field
		/// makes a second call do nothing and makes EnsureNotDisposed refuse later calls.
		/// </summary>
		public override void Dispose3(bool disposing)
		{
			if (nativeStream != null)
			{
				nativeStream.Flush(true);
				nativeStream.Close();
				nativeStream = null;
			}
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			// The range is checked before disposal and access, and any failure of the native read
			// is wrapped as InputOutputError with the original as inner exception.
			CoreUtilities.ValidateBufferRange(buffer, offset, count);
			EnsureNotDisposed();
			RequireReadAccess();
			try
			{
				return nativeStream.Read(buffer, offset, count);
			}
			catch (System.Exception originalException)
			{
				throw FileSystemBase.CreateExceptionWithInner(ErrorKind.InputOutputError, originalException);
			}
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			CoreUtilities.ValidateBufferRange(buffer, offset, count);
			EnsureNotDisposed();
			RequireWriteAccess();
			try
			{
				nativeStream.Write(buffer, offset, count);
			}
			catch (System.Exception originalException)
			{
				throw FileSystemBase.CreateExceptionWithInner(ErrorKind.InputOutputError, originalException);
			}
		}

		/// <summary>
		/// Arguments come in the order origin, offset, the reverse of FileStream.Seek; the result
		/// is the new absolute position.
		/// </summary>
		public override long Seek(Origin mode, long offset)
		{
			EnsureNotDisposed();
			try
			{
				return nativeStream.Seek(offset, ToSeekOrigin(mode));
			}
			catch (System.Exception originalException)
			{
				throw FileSystemBase.CreateExceptionWithInner(ErrorKind.InputOutputError, originalException);
			}
		}

		/// <summary>
		/// Only the Size field is applied to an open stream; other fields are ignored. Errors here
		/// go through ConvertException rather than being wrapped as InputOutputError.
		/// </summary>
		public override void SetItemInfo(ItemInfo fse)
		{
			EnsureNotDisposed();
			try
			{
				if ((fse.Fields & Flags2.Size) != 0)
				{
					nativeStream.SetLength(fse.Size);
				}
			}
			catch (System.Exception originalException)
			{
				throw LocalFileSystem.ConvertException(originalException);
			}
		}

		private System.IO.SeekOrigin ToSeekOrigin(Origin mode)
		{
			switch (mode)
			{
			case Origin.Begin:
				return System.IO.SeekOrigin.Begin;
			case Origin.Current:
				return System.IO.SeekOrigin.Current;
			case Origin.End:
				return System.IO.SeekOrigin.End;
			default:
				throw new System.InvalidOperationException(StringUtilities.Format(StringLookup.GetString(37103), new object[] { mode }));
			}
		}

		private void EnsureNotDisposed()
		{
			if (nativeStream == null)
			{
				throw new System.ObjectDisposedException(GetType().FullName);
			}
		}

		public override void Flush()
		{
			nativeStream.Flush(true);
		}
	}
}
