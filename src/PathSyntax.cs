/// <summary>
/// Describes one path syntax: a main and an alternate separator, a volume separator, two flags and
/// a set of invalid characters, all fixed at construction. IsAbsolute decides rootedness from the
/// first character or, when the volume separator differs from both separators, from any volume
/// separator in the text. Combine uses IsAbsolute to pick a root, splits the remaining text on
/// either separator, and resolves empty and special segments. It then joins the result with the
/// main separator only.
/// </summary>
internal class PathSyntax
{
    private readonly char[] invalidChars;
    private char separator;
    private char altSeparator;
    private char volumeSeparator;
    private bool caseSensitive;
    private bool supportsVolumes;
    public PathSyntax(char separator, char altSeparator, char volumeSeparator, bool caseSensitive, bool supportsVolumes, char[] invalidChars)
    {
        this.Separator = separator;
        this.AltSeparator = altSeparator;
        this.VolumeSeparator = volumeSeparator;
        this.CaseSensitive = caseSensitive;
        this.SupportsVolumes = supportsVolumes;
        this.invalidChars = invalidChars;
    }
    public char Separator
    {
        get
        {
            return this.separator;
        }
        private set
        {
            this.separator = value;
        }
    }
    public char AltSeparator
    {
        get
        {
            return this.altSeparator;
        }
        private set
        {
            this.altSeparator = value;
        }
    }
    public char VolumeSeparator
    {
        get
        {
            return this.volumeSeparator;
        }
        private set
        {
            this.volumeSeparator = value;
        }
    }
    public bool CaseSensitive
    {
        get
        {
            return this.caseSensitive;
        }
        private set
        {
            this.caseSensitive = value;
        }
    }
    public bool SupportsVolumes
    {
        get
        {
            return this.supportsVolumes;
        }
        private set
        {
            this.supportsVolumes = value;
        }
    }
    /// <summary>
    /// Returns the stored array itself, not a copy.
    /// </summary>
    public char[] GetInvalidChars()
    {
        return this.invalidChars;
    }
    public bool ContainsInvalidChars(string path)
    {
        if (path == (string)null)
        {
            throw new global::System.ArgumentNullException(global::StringLookup.GetString(8526));
        }
        return path.IndexOfAny(this.invalidChars) >= 0;
    }
    public bool IsAbsolute(string path)
    {
        if (path == (string)null)
        {
            return false;
        }
        if (path.Length == 0)
        {
            return false;
        }
        // A leading main or alternate separator makes the path absolute, whatever the volume
        // settings are.
        if (path[0] == this.Separator || path[0] == this.AltSeparator)
        {
            return true;
        }
        // When the volume separator equals one of the separators, only the leading-separator rule
        // applies.
        if (this.VolumeSeparator == this.Separator || this.VolumeSeparator == this.AltSeparator)
        {
            return false;
        }
        // A volume separator anywhere in the text counts. Example with ':' as volume separator:
        // "a:b" is absolute, while "ab" is not.
        return path.IndexOf(this.VolumeSeparator) >= 0;
    }
    /// <summary>
    /// Worked example with '/' as separator: path1 "/a/b" and path2 "c". path1 is absolute, its
    /// first separator is at index 0, so the root is "" and the rest is "a/b". That gives parts "",
    /// "a", "b", "c", which join to "/a/b/c".
    /// </summary>
    public string Combine(string path1, string path2)
    {
        if (path1 == (string)null)
        {
            throw new global::System.ArgumentNullException(global::StringLookup.GetString(8526));
        }
        if (path2 == (string)null)
        {
            throw new global::System.ArgumentNullException(global::StringLookup.GetString(37055));
        }
        if (this.ContainsInvalidChars(path1))
        {
            throw new global::ErrorCodeException(global::ErrorKind.InvalidPath, global::StringLookup.GetString(40236));
        }
        if (this.ContainsInvalidChars(path2))
        {
            throw new global::ErrorCodeException(global::ErrorKind.InvalidPath, global::StringLookup.GetString(40236));
        }
        char[] separators = new char[] { this.Separator, this.AltSeparator };
        global::System.Collections.Generic.List<string> parts = new global::System.Collections.Generic.List<string>();
        bool rooted;
        if (this.IsAbsolute(path2))
        {
            // The root is the text before the first separator of either kind; an absolute path
            // with no separator at all, such as a bare volume, is rejected.
            int index = path2.IndexOfAny(separators);
            if (index < 0)
            {
                throw new global::ErrorCodeException(global::ErrorKind.InvalidPath, global::StringLookup.GetString(40394));
            }
            string root = path2.Substring(0, index);
            // An absolute path2 replaces path1 entirely: the rest of path2 moves into path1 and
            // path2 is cleared, so the first argument's segments never reach the result.
            path1 = path2.Substring(index + 1);
            path2 = null;
            parts.Add(root);
            rooted = true;
        }
        else if (this.IsAbsolute(path1))
        {
            int index = path1.IndexOfAny(separators);
            if (index < 0)
            {
                throw new global::ErrorCodeException(global::ErrorKind.InvalidPath);
            }
            string root = path1.Substring(0, index);
            path1 = path1.Substring(index + 1);
            parts.Add(root);
            rooted = true;
        }
        else
        {
            rooted = false;
        }
        if (path1.Length > 0)
        {
            // Consecutive separators produce empty parts, which the loop below removes.
            parts.AddRange(path1.Split(separators));
        }
        if (path2 != (string)null && path2.Length > 0)
        {
            parts.AddRange(path2.Split(separators));
        }
        // Starting at 1 for a rooted path protects the root, which is the empty string for a path
        // like "/a", from the empty-part removal.
        for (int i = rooted ? 1 : 0; i < parts.Count; i++)
        {
            string part = parts[i];
            if (part == (string)null)
            {
                continue;
            }
            if (part == "" || part == global::StringLookup.GetString(18389))
            {
                parts.RemoveAt(i);
                // The index is stepped back after a removal, so the element that slides into
                // position i is still checked.
                i--;
            }
            else if (part == global::StringLookup.GetString(48700))
            {
                // Removes the segment together with the one before it. At the first position after
                // the root, only the segment itself is removed, so the root is never removed.
                if (i > (rooted ? 1 : 0))
                {
                    parts.RemoveRange(i - 1, 2);
                    // Stepping back by two keeps the loop aligned after two elements are removed
                    // before the current position.
                    i -= 2;
                }
                else
                {
                    parts.RemoveAt(i);
                    i--;
                }
            }
        }
        if (parts.Count == 0)
        {
            // Only a path that is not rooted can reach an empty list, because the root at index 0
            // is never removed.
            return "";
        }
        // A root that is left alone gets an empty last segment, so the join still produces a
        // separator after the root.
        if (parts.Count == 1 && rooted)
        {
            parts.Add("");
        }
        // Example with '\' as alternate separator: "/a\b" gives "/a/b", because only the main
        // separator is used for the join.
        return string.Join(this.Separator.ToString(), parts.ToArray());
    }
    public string NormalizeSeparators(string path)
    {
        if (this.AltSeparator != this.Separator)
        {
            // Every alternate separator is replaced; when both separators are the same character,
            // the path is returned unchanged.
            path = path.Replace(this.AltSeparator, this.Separator);
        }
        return path;
    }
}
