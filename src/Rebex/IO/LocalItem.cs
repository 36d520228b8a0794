using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Rebex.Security.Cryptography;

namespace Rebex.IO
{
	/// <summary>
	/// Entry in local filesystem.
	/// </summary>
	[Serializable]
	internal class LocalItem : FileSystemItem
	{
		#region Private fields

		bool _exists;

		long _length;

		DateTime? _lastWriteTime;

		DateTime? _lastAccessTime;

		DateTime? _creationTime;

		FileAttributes _attributes;

		bool _isFile;

		bool _isDirectory;

		bool _isLink;

		bool _linkValidityChecked;

		string _name;

		string _path;

		string _fullPath;

		#endregion Private fields

		#region Constructors

		/// <summary>
		/// Creates <see cref="LocalItem"/> which points to file or directory <c>path</c>.
		/// </summary>
		/// <exception cref="ArgumentNullException"><c>path</c> is a null reference.</exception>
		/// <exception cref="ArgumentException"><c>path</c> is an empty string.</exception>
		public LocalItem(string path)
		{
			if (path == null)
				throw new ArgumentNullException("path", "Argument cannot be null");
			if (path.Length == 0)
				throw new ArgumentException("Argument cannot be empty.", "path");

			char? separator = null;

			// Trailing separators are stripped so "data\" is looked up as "data", and the
			// separator is remembered for Setup. The strip is skipped when nothing would remain or
			// when the trimmed path ends in the volume separator, so a drive root keeps its
			// separator.
			string trimmed = path.TrimEnd(CoreUtilities.DirectorySeparators);
			if (trimmed.Length > 0 && trimmed.Length < path.Length && trimmed[trimmed.Length - 1] != CoreUtilities.VolumeSeparator)
			{
				separator = CoreUtilities.PrimarySeparator;

				path = trimmed;
			}

			FileSystemInfo link;
			try
			{
				// FileInfo is tried first. If no file exists, the path is retried as a directory,
				// so a missing path ends up as a DirectoryInfo whose Exists is false.
				link = new FileInfo(path);
			}
			catch (NotSupportedException)
			{
				// FileInfo can throw NotSupportedException for some path formats. The item is then
				// built from the text alone and never counts as existing.
				Setup(path);
				return;
			}

			if (!link.Exists)
				link = new DirectoryInfo(path);

			Setup(link, path, separator);
		}

		LocalItem(FileSystemInfo info, string path)
		{
			Setup(info, path, null);
		}

		#endregion Constructors

		#region Setup & validation


		/*
		 * FileInfo/DirectoryInfo (System.IO) can fail with NotSupportedException. In that case the item
		 * is set up from the path alone and is treated as nonexisting.
		 */

		void Setup(string path)
		{
			_exists = false;

			// With no separator, LastIndexOfAny returns -1 and the whole path becomes the name.
			int i = path.LastIndexOfAny(new char[] { '\\', '/' });
			_name = path.Substring(i + 1);
			_path = path;

			string separator = System.IO.Path.DirectorySeparatorChar.ToString();
			string workDir = Directory.GetCurrentDirectory();

			// The path is taken as relative to the current working directory at the moment of the
			// call.
			_fullPath = workDir + separator + path;

			_fullPath = _fullPath.Replace(@"/./", separator).Replace(@"/../", separator).Replace(@"\.\", separator);
		}

		void Setup(FileSystemInfo info, string path, char? separator)
		{
			FileInfo asFile = info as FileInfo;
			_name = info.Name;
			// The remembered trailing separator (if any) is appended to both _path and _fullPath,
			// so "data\" keeps its separator in Path and FullPath.
			_path = path + separator;

			_fullPath = info.FullName + separator;
			_exists = info.Exists;
			// A path written with a trailing separator but naming a file is reported as
			// nonexistent.
			if (separator != null && asFile != null)
				_exists = false;

			// For a nonexistent item, length, times and attributes keep their defaults. The
			// getters guard them with ValidateExistence, but Attributes does not.
			if (_exists)
			{
				if (asFile != null)
				{
					_isFile = true;
					_isDirectory = false;
					_length = asFile.Length;
				}
				else
				{
					_isFile = false;
					_isDirectory = true;
					_length = 0;
				}

				// Any reparse point is treated as a link here, whatever its target.
				_isLink = ((int)info.Attributes & 0x00000400) == 0x00000400; // FileAttributes.ReparsePoint

				_lastWriteTime = info.LastWriteTime;
				_lastAccessTime = info.LastAccessTime;
				_creationTime = info.CreationTime;
				_attributes = info.Attributes;
			}
		}

		void ValidateExistence()
		{
			if (!_exists)
				throw new InvalidOperationException("Specified item does not exist.");
		}

		/// <summary>
		/// Runs at most once per instance; the result is cached in _linkValidityChecked. On other
		/// platforms a link keeps the file or directory flag taken from its own entry.
		/// </summary>
		void ValidateIfLink()
		{
			if (!_isLink || _linkValidityChecked)
				return;

			if (CoreUtilities.IsCompactPlatform && !CoreUtilities.IsBrowserHost)
			{
				try
				{
					string target = SymlinkReader.ReadLinkTarget(_fullPath);
					if (_isFile && !File.Exists(target))
					{
						_isFile = false;
					}
					if (_isDirectory && !Directory.Exists(target))
					{
						_isDirectory = false;
					}
				}
				catch
				{
					// If the target cannot be read, the link counts as neither file nor directory.
					// Listings then drop it, and the checksum methods throw for it.
					_isFile = false; // assume the worst
					_isDirectory = false;
				}
			}

			_linkValidityChecked = true;
		}

		#endregion Setup & validation

		#region Public properties (read-only)

		/// <summary>
		/// Gets a value indicating whether this item exists.
		/// </summary>
		public bool Exists
		{
			get { return _exists; }
		}

		/// <summary>
		/// Gets file length in bytes. If item does not exist, throws <see cref="InvalidOperationException"/>.
		/// </summary>
		/// <exception cref="InvalidOperationException">Item does not exist.</exception>
		public override long Length
		{
			get
			{
				ValidateExistence();
				return _length;
			}
		}

		/// <summary>
		/// Gets last write time of this item.
		/// </summary>
		/// <exception cref="InvalidOperationException">Item does not exist.</exception>
		protected override DateTime? GetLastWriteTime()
		{
			ValidateExistence();
			return _lastWriteTime;
		}

		/// <summary>
		/// Sets last write time of this item.
		/// </summary>
		/// <exception cref="InvalidOperationException">Item does not exist.</exception>
		public void SetLastWriteTime(DateTime value)
		{
			// For a nonexistent item ValidateExistence throws, so the cached time is updated only
			// after the disk write succeeds.
			if (_exists)
				File.SetLastWriteTime(_fullPath, value);
			else
				ValidateExistence();

			_lastWriteTime = value;
		}

		/// <summary>
		/// Gets last access time of this item.
		/// </summary>
		/// <exception cref="InvalidOperationException">Item does not exist.</exception>
		protected override DateTime? GetLastAccessTime()
		{
			ValidateExistence();
			return _lastAccessTime;
		}

		/// <summary>
		/// Sets last access time of this item.
		/// </summary>
		/// <exception cref="InvalidOperationException">Item does not exist.</exception>
		public void SetLastAccessTime(DateTime value)
		{
			if (_exists)
				File.SetLastAccessTime(_fullPath, value);
			else
				ValidateExistence();

			_lastAccessTime = value;
		}

		/// <summary>
		/// Gets creation time of this item.
		/// </summary>
		/// <exception cref="InvalidOperationException">Item does not exist.</exception>
		protected override DateTime? GetCreationTime()
		{
			ValidateExistence();
			return _creationTime;
		}

		/// <summary>
		/// Sets creation time of this item.
		/// </summary>
		/// <exception cref="InvalidOperationException">Item does not exist.</exception>
		public void SetCreationTime(DateTime value)
		{
			if (_exists)
				File.SetCreationTime(_fullPath, value);
			else
				ValidateExistence();

			_creationTime = value;
		}

		/// <summary>
		/// Gets a value indicating whether this <see cref="LocalItem"/> represents a file.
		/// </summary>
		/// <value><c>true</c> if item is file; <c>false</c> otherwise.</value>
		public override bool IsFile
		{
			get
			{
				ValidateExistence();
				ValidateIfLink();
				return _isFile;
			}
		}

		/// <summary>
		/// Gets a value indicating whether this <see cref="LocalItem"/> represents a directory.
		/// </summary>
		/// <value><c>true</c> if item is directory; <c>false</c> otherwise.</value>
		public override bool IsDirectory
		{
			get
			{
				ValidateExistence();
				ValidateIfLink();
				return _isDirectory;
			}
		}

		/// <summary>
		/// Gets a value indicating whether this <see cref="LocalItem"/> is a symbolic link (reparse point).
		/// </summary>
		/// <value><c>true</c> if item is symbolic link; <c>false</c> otherwise.</value>
		public override bool IsLink
		{
			get
			{
				ValidateExistence();
				return _isLink;
			}
		}

		/// <summary>
		/// Gets resource name.
		/// </summary>
		public override string Name
		{
			get { return _name; }
		}

		/// <summary>
		/// Gets path of this item.
		/// </summary>
		public override string Path
		{
			get { return _path; }
		}

		internal void SetPath(string value)
		{
			_path = value;
		}

		/// <summary>
		/// Gets full path.
		/// </summary>
		public string FullPath
		{
			get { return _fullPath; }
		}

		/// <summary>
		/// Returns full path.
		/// </summary>
		public override string ToString()
		{
			return _fullPath;
		}

		#endregion Public properties (read-only)

		#region Methods

		/// <summary>
		/// Deletes file or directory.
		/// </summary>
		/// <exception cref="IOException">Local filesystem reported error (typically because file could not be deleted).</exception>
		/// <exception cref="UnauthorizedAccessException">You don't have permissions.</exception>
		/// <exception cref="ArgumentException">Path is empty or invalid.</exception>
		/// <exception cref="InvalidOperationException">Item does not exist.</exception>
		/// <exception cref="DirectoryNotFoundException">Directory does not exist.</exception>
		/// <exception cref="NotSupportedException">Path contains incorrect format.</exception>
		/// <exception cref="PathTooLongException">Path is too long.</exception>
		public void Delete()
		{
			ValidateExistence();

			// Uses the cached _isFile without link validation. Directory.Delete here is
			// non-recursive, so a non-empty directory throws IOException.
			if (_isFile)
				File.Delete(_fullPath);
			else
				Directory.Delete(_fullPath);
		}

		/// <summary>
		/// Gets attributes (as of .NET naming convention).
		/// </summary>
		public FileAttributes Attributes
		{
			get { return _attributes; }
		}

		/// <summary>
		/// Gets all files in this directory.
		/// </summary>
		/// <exception cref="IOException">Local filesystem reported error.</exception>
		/// <exception cref="UnauthorizedAccessException">You don't have permissions.</exception>
		/// <exception cref="ArgumentException">Path is empty or invalid.</exception>
		/// <exception cref="InvalidOperationException">Item does not exist.</exception>
		/// <exception cref="DirectoryNotFoundException">Directory does not exist.</exception>
		/// <exception cref="NotSupportedException">Path contains incorrect format.</exception>
		/// <exception cref="PathTooLongException">Path is too long.</exception>
		public LocalItem[] GetFiles2()
		{
			ValidateExistence();
			// IsDirectory triggers link validation, so a link to a missing directory is rejected
			// here.
			if (IsDirectory == false)
				throw FileHelper.CreateDirectoryNotFound("Directory '{0}' can not be found.", new object[] { FullPath });

			var result = new List<LocalItem>();
			foreach (FileInfo item in new DirectoryInfo(_fullPath).GetFiles())
			{
				// Children get a Path built from this item's Path, not its FullPath, so they keep
				// the same relative or absolute form.
				LocalItem newEntry = new LocalItem(item, System.IO.Path.Combine(_path, item.Name));

				// Entries whose link target is missing are skipped rather than reported.
				if (!newEntry.Exists || !newEntry.IsFile)
					continue;

				result.Add(newEntry);
			}

			return result.ToArray();
		}

		/// <summary>
		/// Gets all directories in this directory.
		/// </summary>
		/// <exception cref="IOException">Local filesystem reported error.</exception>
		/// <exception cref="UnauthorizedAccessException">You don't have permissions.</exception>
		/// <exception cref="ArgumentException">Path is empty or invalid.</exception>
		/// <exception cref="InvalidOperationException">Item does not exist.</exception>
		/// <exception cref="DirectoryNotFoundException">Directory does not exist.</exception>
		/// <exception cref="NotSupportedException">Path contains incorrect format.</exception>
		/// <exception cref="PathTooLongException">Path is too long.</exception>
		public LocalItem[] GetDirectories2()
		{
			ValidateExistence();
			if (IsDirectory == false)
				throw FileHelper.CreateDirectoryNotFound("Directory '{0}' can not be found.", new object[] { FullPath });

			var result = new List<LocalItem>();
			foreach (DirectoryInfo item in new DirectoryInfo(_fullPath).GetDirectories())
			{
				LocalItem newEntry = new LocalItem(item, System.IO.Path.Combine(_path, item.Name));

				if (!newEntry.Exists || !newEntry.IsDirectory)
					continue;

				result.Add(newEntry);
			}

			return result.ToArray();
		}

		/// <summary>
		/// Computes the CRC-32 checksum of the content of this file.
		/// </summary>
		/// <exception cref="InvalidOperationException">This item does not exist.</exception>
		public long ReadContentChecksum()
		{
			ValidateExistence();
			// IsFile validates links first, so a link to a missing file is rejected before any
			// open.
			if (IsFile == false)
				throw FileHelper.CreateFileNotFound("File '{0}' was not found.", new object[] { FullPath });

			Crc32Hash checksum = new Crc32Hash();
			using (Stream file = FileHelper.OpenForRead(_fullPath))
				checksum.UpdateFromStream(file);
			return checksum.HashValue;
		}

		#region in-place CRC computation

		/// <summary>
		/// Computes checksum of the whole specified file. 
		/// </summary>
		/// <param name="path">File to checksum.</param>
		/// <param name="hashAlgorithm">Requested algorithm.</param>
		/// <returns>Checksum in <see cref="HashComputer"/>.</returns>
		public static HashComputer ReadFile(string path, HashingAlgorithmId hashAlgorithm)
		{
			// A length of -1 asks for everything from offset 0 to the end of the file.
			return ReadFileRange(path, hashAlgorithm, 0, -1);
		}

		/// <summary>
		/// Computes checksum of the specified file part. 
		/// </summary>
		/// <param name="path">File to checksum.</param>
		/// <param name="hashAlgorithm">Requested algorithm.</param>
		/// <param name="offset">Start position</param>
		/// <param name="length">Number of bytes to checksum (negative means up to end of file).</param>
		/// <returns>Checksum in <see cref="HashComputer"/>.</returns>
		public static HashComputer ReadFileRange(string path, HashingAlgorithmId hashAlgorithm, long offset, long length)
		{
			return ReadFileWithOptions(path, hashAlgorithm, offset, length, null);
		}

		internal static HashComputer ReadFileWithOptions(string path, HashingAlgorithmId hashAlgorithm, long offset, long length, FileHelper.ExceptionFactory exceptionFactory)
		{
			// The algorithm is checked before the file is opened, so an invalid algorithm never
			// leaves a stream open.
			AlgorithmNames.ValidateHashCode(hashAlgorithm, StringLookup.GetString(8559));

			FileStream stream;
			// Without an exception factory the plain open is used. Otherwise the factory shapes
			// the errors that the checked open throws.
			if (exceptionFactory == null)
				stream = FileHelper.OpenFileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
			else
				stream = FileHelper.OpenFileChecked(path, FileMode.Open, FileAccess.Read, FileShare.Read, exceptionFactory);

			try
			{
				// An offset of zero or less reads from the start, so negative offsets are not
				// rejected.
				if (offset > 0)
					stream.Seek(offset, SeekOrigin.Begin);

				return ReadFromStream(stream, hashAlgorithm, length);
			}
			finally
			{
				// The stream is closed even when seeking or hashing throws.
				stream.Close();
			}
		}

		internal static HashComputer ReadFromStream(Stream stream, HashingAlgorithmId hashAlgorithm, long length)
		{
			// A negative length is passed as 0, which the whole-file call relies on to mean up to
			// the end of the stream.
			byte[] hash = HashComputer.pds(stream, hashAlgorithm, null, (ulong)(length < 0 ? 0 : length), 0u);
			return new HashComputer(hashAlgorithm, hash);
		}

		#endregion in-place CRC computation

		#endregion Methods
	}
}
