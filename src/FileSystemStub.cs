/*
 * Stands in for a file system where nothing exists. Every operation throws an ErrorCodeException
 * with PathNotFound, except two: GetItemInfo for one specific path reports a directory, and
 * GetPathSyntax describes '/'-separated paths.
 */
using System;
using Rebex.IO;

internal class FileSystemStub : IFileSystem
{
    IFileWriter IFileSystem.EnumerateItems(string path, string mode)
    {
        throw GetException();
    }

    IFileStream IFileSystem.OpenFile(string path, Operation operation, OpenFlags2 flags)
    {
        throw GetException();
    }

    void IFileSystem.CreateDirectory(string path)
    {
        throw GetException();
    }

    void IFileSystem.DeleteDirectory(string path)
    {
        throw GetException();
    }

    void IFileSystem.DeleteFile(string path)
    {
        throw GetException();
    }

    ItemInfo IFileSystem.GetItemInfo(string path)
    {
        // Only this one path resolves, as a Directory item; any other path fails as not found.
        if (path == StringLookup.GetString(24508))
        {
            return new ItemInfo(ItemType.Directory, null, StringLookup.GetString(18389), null, null, null, null);
        }

        throw GetException();
    }

    void IFileSystem.SetItemInfo(string path, ItemInfo info)
    {
        throw GetException();
    }

    void IFileSystem.CopyItem(string oldPath, string newPath)
    {
        throw GetException();
    }

    void IFileSystem.MoveItem(string path, string target)
    {
        throw GetException();
    }

    PathSyntax IFileSystem.GetPathSyntax()
    {
        // Uses '/' for each character argument and an empty character array.
        return new PathSyntax('/', '/', '/', true, false, new char[0]);
    }

    /// <summary>
    /// Returns rather than throws, so each member can write "throw GetException()"; a new exception
    /// is built per call.
    /// </summary>
    private static Exception GetException()
    {
        return new ErrorCodeException(ErrorKind.PathNotFound);
    }
}
