using System;
using System.IO;

/// <summary>
/// Local file system calls shared by the file, key and certificate code.
/// </summary>
internal static class FileHelper
{
	/// <summary>
	/// Turns an error from opening a file into the exception to throw instead.
	/// </summary>
	internal delegate Exception ExceptionFactory(Exception error);

	public static FileStream OpenFileStream(string path, FileMode mode, FileAccess access, FileShare share)
	{
		return new FileStream(path, mode, access, share);
	}

	/// <summary>
	/// Like OpenFileStream, but an I/O or access error is replaced by the one the factory makes.
	/// </summary>
	public static FileStream OpenFileChecked(string path, FileMode mode, FileAccess access, FileShare share, ExceptionFactory exceptionFactory)
	{
		try
		{
			return OpenFileStream(path, mode, access, share);
		}
		catch (IOException error)
		{
			throw exceptionFactory(error);
		}
		catch (UnauthorizedAccessException error)
		{
			throw exceptionFactory(error);
		}
	}

	public static FileStream OpenForRead(string path)
	{
		return OpenFileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
	}

	/// <summary>
	/// Creates the file, or empties it when it exists, for writing.
	/// </summary>
	public static FileStream CreateFile(string path)
	{
		return OpenFileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
	}

	public static Exception CreateDirectoryNotFound(string format, object[] args)
	{
		return new DirectoryNotFoundException(StringUtilities.Format(format, args));
	}

	public static Exception CreateFileNotFound(string format, object[] args)
	{
		return new FileNotFoundException(StringUtilities.Format(format, args));
	}

	public static string ResolveFullPath(string path)
	{
		return Path.GetFullPath(path);
	}

	public static bool DirectoryExists(string path)
	{
		return Directory.Exists(path);
	}

	public static void CreateDirectory(string path)
	{
		Directory.CreateDirectory(path);
	}

	/// <summary>
	/// With PreserveTimes set, gives the local file the times the item has; times the item lacks
	/// are left as they are.
	/// </summary>
	public static void ApplyTimestamps(string path, Rebex.IO.FileSystemItem item, Options options)
	{
		if ((options & Options.PreserveTimes) == 0)
			return;
		if (item.CreationTime.HasValue)
			File.SetCreationTime(path, item.CreationTime.Value);
		if (item.LastAccessTime.HasValue)
			File.SetLastAccessTime(path, item.LastAccessTime.Value);
		if (item.LastWriteTime.HasValue)
			File.SetLastWriteTime(path, item.LastWriteTime.Value);
	}
}
