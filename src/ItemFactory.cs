using System;

/// <summary>
/// An item that exists only in memory, known by its path and name; it stands in where no real
/// file system item can be had. It has no times.
/// </summary>
class ItemFactory : Rebex.IO.FileSystemItem
{
    readonly string path;
    readonly string name;
    readonly long length;
    readonly bool isFile;

    ItemFactory(string path, string name, long length, bool isFile)
    {
        this.path = path;
        this.name = name;
        this.length = length;
        this.isFile = isFile;
    }

    /// <summary>
    /// An item of unknown kind: neither a file, a directory nor a link.
    /// </summary>
    public static ItemFactory CreateItem(string path, string name)
    {
        return new ItemFactory(path, name, 0L, false);
    }

    public static ItemFactory CreateFile(string path, string name, long length)
    {
        return new ItemFactory(path, name, length, true);
    }

    public override long Length { get { return length; } }
    public override bool IsFile { get { return isFile; } }
    public override bool IsDirectory { get { return false; } }
    public override bool IsLink { get { return false; } }
    public override string Name { get { return name; } }
    public override string Path { get { return path; } }
    protected override DateTime? GetLastWriteTime() { return null; }
    protected override DateTime? GetLastAccessTime() { return null; }
    protected override DateTime? GetCreationTime() { return null; }
}
