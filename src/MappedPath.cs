/*
 * Pairs a remote path with a local parent directory and joins them into one local path on first
 * access, using the given separator rules, then caches the result in the struct.
 */
using System;
using System.IO;

internal struct MappedPath
{
    private readonly string basePath;
    private readonly string localParentDirectory;
    private readonly PathSyntax syntax;
    private string cachedResolvedPath;

    public string BasePath
    {
        get
        {
            return this.basePath;
        }
    }

    public string ResolvedPath
    {
        get
        {
            string resolved = this.cachedResolvedPath;
            if (resolved == null)
            {
                string relative = this.basePath;
                // When the path begins with lookup entry 24508, its first character is dropped
                // before it is joined to the parent directory.
                if (relative.StartsWith(StringLookup.GetString(24508)))
                    relative = relative.Substring(1);
                // Alternate separators are replaced by the primary separator of the syntax passed
                // at construction.
                resolved = Path.Combine(this.localParentDirectory, relative).Replace(this.syntax.AltSeparator, this.syntax.Separator);
                this.cachedResolvedPath = resolved;
            }
            return resolved;
        }
    }

    public MappedPath(string remotePath, string localParentDirectory, PathSyntax unixStyle)
    {
        this.basePath = remotePath;
        this.localParentDirectory = localParentDirectory;
        this.syntax = unixStyle;
        this.cachedResolvedPath = (string)null;
    }
}
