/*
 * Exposes one directory of an underlying file system as the root of a virtual tree that uses '/'
 * as its separator. Each operation passes its virtual path through MapPath, which appends it to
 * the stored root and prefix, then forwards the result to the underlying provider, so results and
 * errors come from that provider. The constructor splits a path that starts with lookup entry
 * 28030 into a prefix and a remaining root, and derives the virtual syntax from the provider's
 * native one.
 */
using System;
using System.Collections.Generic;

internal class SubPathFileSystem : FileSystemBase
{
    private readonly string prefix;
    private readonly string rootPath;
    private readonly IFileSystem underlying;
    private readonly PathSyntax nativeSyntax;
    private readonly PathSyntax virtualSyntax;

    public SubPathFileSystem(string path, IFileSystem underlyingProvider)
    {
        this.underlying = underlyingProvider;
        this.nativeSyntax = underlyingProvider.GetPathSyntax();
        this.virtualSyntax = SubPathFileSystem.CreateVirtualSyntax(this.nativeSyntax);
        if (path.StartsWith(StringLookup.GetString(28030)))
        {
            // Searching from index 2, the first backslash ends the prefix; a path without one is
            // rejected.
            int index = path.IndexOf('\\', 2);
            if (index < 0)
                throw new ArgumentException(StringLookup.GetString(39861), StringLookup.GetString(39843));
            this.prefix = path.Substring(0, index);
            path = path.Substring(index);
            // The remaining path must not be empty, and the prefix must be neither empty nor equal
            // to lookup entry 39998.
            if (this.prefix == string.Empty || this.prefix == StringLookup.GetString(39998) || path == string.Empty)
                throw new ArgumentException(StringLookup.GetString(39861), StringLookup.GetString(39843));
        }
        else
            this.prefix = string.Empty;
        // Trailing separators are trimmed so that a mapped path, appended directly below, does not
        // produce a doubled separator.
        this.rootPath = this.nativeSyntax.NormalizeSeparators(path).TrimEnd(this.nativeSyntax.Separator);
    }

    private string MapPath(string remotePath, bool throwOnInvalid)
    {
        // Passes the path through the virtual syntax's Combine with an empty segment; only a
        // result starting with '/' is accepted.
        remotePath = this.virtualSyntax.Combine(remotePath, "");
        if (remotePath.Length == 0 || remotePath[0] != '/')
        {
            // GetItemInfo asks for null on an invalid path, while every other operation asks for
            // an InvalidPath error.
            if (throwOnInvalid)
                throw new ErrorCodeException(ErrorKind.InvalidPath);
            return (string)null;
        }
        if (remotePath == StringLookup.GetString(24508))
        {
            remotePath = this.rootPath;
            // A bare drive such as C:, or an empty root, gets a trailing '/' so the result is
            // neither a bare drive designator nor empty.
            if ((remotePath.Length == 2 && remotePath[1] == ':') || remotePath.Length == 0)
                remotePath += '/';
        }
        else
        {
            remotePath = this.nativeSyntax.NormalizeSeparators(remotePath);
            // After NormalizeSeparators the virtual path follows the trimmed root directly, with
            // no extra separator added.
            remotePath = this.rootPath + remotePath;
        }
        // The prefix, empty unless the constructor split one off, is put back in front.
        return this.prefix + remotePath;
    }

    public override ItemInfo GetItemInfo(string path)
    {
        string mapped = this.MapPath(path, false);
        if (mapped == null)
            return null;
        ItemInfo stat = this.underlying.GetItemInfo(mapped);
        // For the root path only, the returned item's name is replaced with lookup entry 18389.
        if (stat != null && path == StringLookup.GetString(24508))
            stat.Name = StringLookup.GetString(18389);
        return stat;
    }

    public override IFileWriter EnumerateItems(string directoryPath, string searchPattern)
    {
        directoryPath = this.MapPath(directoryPath, true);
        return this.underlying.EnumerateItems(directoryPath, searchPattern);
    }

    public override IFileStream OpenFile(string path, Operation access, OpenFlags2 fileMode)
    {
        path = this.MapPath(path, true);
        return this.underlying.OpenFile(path, access, fileMode);
    }

    public override void CreateDirectory(string path)
    {
        path = this.MapPath(path, true);
        this.underlying.CreateDirectory(path);
    }

    public override void DeleteFile(string path)
    {
        path = this.MapPath(path, true);
        this.underlying.DeleteFile(path);
    }

    public override void DeleteDirectory(string path)
    {
        path = this.MapPath(path, true);
        this.underlying.DeleteDirectory(path);
    }

    public override void SetItemInfo(string path, ItemInfo attributes)
    {
        path = this.MapPath(path, true);
        this.underlying.SetItemInfo(path, attributes);
    }

    public override void CopyItem(string sourcePath, string destinationPath)
    {
        // The root itself may never be moved or renamed. This is checked before mapping, on the
        // remote form as MapPath normalizes it.
        if (this.virtualSyntax.Combine(sourcePath, "") == StringLookup.GetString(24508))
            throw new ErrorCodeException(ErrorKind.AccessDenied, StringLookup.GetString(91226));
        sourcePath = this.MapPath(sourcePath, true);
        destinationPath = this.MapPath(destinationPath, true);
        this.underlying.CopyItem(sourcePath, destinationPath);
    }

    public override void MoveItem(string sourcePath, string destinationPath)
    {
        // The same root guard as in CopyItem, with its own message entry.
        if (this.virtualSyntax.Combine(sourcePath, "") == StringLookup.GetString(24508))
            throw new ErrorCodeException(ErrorKind.AccessDenied, StringLookup.GetString(91262));
        sourcePath = this.MapPath(sourcePath, true);
        destinationPath = this.MapPath(destinationPath, true);
        this.underlying.MoveItem(sourcePath, destinationPath);
    }

    public override PathSyntax GetPathSyntax()
    {
        return this.virtualSyntax;
    }

    /// <summary>
    /// Returns the provider's own syntax, whereas GetPathSyntax returns the virtual one.
    /// </summary>
    public PathSyntax GetRawFilter()
    {
        return this.nativeSyntax;
    }

    private static PathSyntax CreateVirtualSyntax(PathSyntax nativeStyle)
    {
        // Both separators start as '/'; the alternate changes only if a backslash qualifies below.
        char separator = '/';
        char altSeparator = separator;
        char[] nativeInvalidChars = nativeStyle.GetInvalidChars();
        List<char> list = new List<char>();
        char[] fileNameInvalidChars = CoreUtilities.GetInvalidFileNameChars();
        foreach (char c in fileNameInvalidChars)
        {
            // '/', '?' and '*' stay allowed in virtual paths even when they appear in the
            // platform's list of invalid file name characters.
            if (c != separator && c != '?' && c != '*')
            {
                // A backslash that the native syntax does not list as invalid becomes the
                // alternate separator; otherwise it is forbidden like the other characters.
                if (c == '\\' && Array.IndexOf<char>(nativeInvalidChars, c) < 0)
                    altSeparator = c;
                else
                    list.Add(c);
            }
        }
        return new PathSyntax(separator, altSeparator, separator, true, nativeStyle.SupportsVolumes, list.ToArray());
    }

    /// <summary>
    /// The entry resolves against rootPath using the native separators, giving a local path for the
    /// remote one.
    /// </summary>
    public MappedPath CreateEntry(string remotePath)
    {
        return new MappedPath(remotePath, this.rootPath, this.nativeSyntax);
    }
}
