/// <summary>
/// Wraps an absolute path string and compares paths by a normalized form while displaying the
/// caller's own text. The constructor rejects null, turns the empty string into the empty path, and
/// otherwise normalizes the input through PathUtil.EnsureTrailingSlash, rejects it unless PathUtil
/// reports it absolute, and records the original text, the directory flag, the folder and a
/// VirtualPath navigator. Equality, hashing and PathComparer all compare the private Value with an
/// ordinal ignore-case rule, while ToString and the string conversion return Original. Derived
/// paths such as Parent, Append, TruncateTo and WithExtension are built as strings through
/// PathUtil. They then go back through the implicit conversion, so each result passes the
/// constructor's checks again. Segments are produced on demand by EnumerateSegments through a
/// factory made by DelegateExtensions.MemoizeOnce.
/// </summary>
internal sealed class NodePath : global::System.IEquatable<NodePath>, global::System.Collections.Generic.IEnumerable<string>, global::System.Collections.IEnumerable
{
    public const char DirectorySeparator = '/';
    public const char VolumeSeparator = ':';
    public const char ExtensionSeparator = '.';
    public const string InvalidPathPrefix = "Invalid Path - ";
    /// <summary>
    /// This field refers to the same array object as PathUtil.PathSeparators; no copy is made.
    /// </summary>
    public static readonly char[] InvalidChars = global::PathUtil.PathSeparators;
    /// <summary>
    /// A single PathComparer instance, shared by every caller of the Comparer property.
    /// </summary>
    private static readonly global::System.Collections.Generic.IEqualityComparer<global::NodePath> comparer = new global::NodePath.PathComparer();
    /// <summary>
    /// Built through the constructor's empty-string branch, so IsEmpty is true and Value and Folder
    /// are empty strings, while Original and the navigator stay null.
    /// </summary>
    public static global::NodePath Empty = new global::NodePath(string.Empty);
    private readonly global::System.Func<global::System.Collections.Generic.IEnumerable<string>> segmentsFactory;
    private readonly bool isDirectory;
    private readonly string original;
    private readonly string folder;
    private readonly global::VirtualPath navigator;
    /// <summary>
    /// isEmpty and value are assigned only inside the constructor, through their private setters.
    /// </summary>
    private bool isEmpty;
    private string value;
    public NodePath(string path)
    {
        if (path == (string)null)
        {
            throw new global::System.ArgumentNullException(global::StringLookup.GetString(37781));
        }
        // The factory is assigned before the empty-string branch returns, so Segments also works
        // on the empty path, where it yields nothing.
        this.segmentsFactory = global::DelegateExtensions.MemoizeOnce<global::System.Collections.Generic.IEnumerable<string>>(new global::System.Func<global::System.Collections.Generic.IEnumerable<string>>(this.EnumerateSegments));
        // Only the exact empty string takes this branch; a string of spaces goes on to
        // normalization and the absolute-path check.
        if (path.Equals(string.Empty))
        {
            this.IsEmpty = true;
            this.Value = string.Empty;
            this.folder = string.Empty;
            return;
        }
        string normalized = global::PathUtil.EnsureTrailingSlash(path);
        // Any input that PathUtil does not report as absolute is rejected here. The exception
        // message is formatted from two lookup strings and the caller's path.
        if (!global::PathUtil.IsAbsolutePath(normalized))
        {
            throw new global::Rebex.IO.FileSystem.NodePathException(global::StringUtilities.Format(global::StringLookup.GetString(37799), new object[] { global::StringLookup.GetString(40031), path }));
        }
        this.original = path;
        // The directory flag comes only from IsSchemeOnly on the normalized string, not from
        // whether the caller's text ends in a slash.
        this.isDirectory = global::PathUtil.IsSchemeOnly(normalized);
        this.Value = normalized;
        // RootPrefix reads this.original, so original must already be assigned above. The folder
        // is taken from the caller's text before the directory case replaces it below.
        this.folder = this.RootPrefix();
        // The folder keeps a trailing slash when the caller's text had one or the path is a
        // directory; otherwise the slash is trimmed.
        this.folder = (global::PathUtil.EndsWithSlash(this.original) || this.isDirectory) ? global::PathUtil.EnsureTrailingSlash(this.folder) : global::PathUtil.TrimTrailingSlash(this.folder);
        if (this.isDirectory)
        {
            this.original = normalized;
        }
        // The navigator is created last and receives this instance with every other field already
        // assigned; the empty path keeps a null navigator.
        this.navigator = new global::VirtualPath(this);
    }
    public string FileName
    {
        get
        {
            if (this.IsEmpty)
            {
                return string.Empty;
            }
            if (this.IsDirectory)
            {
                return global::StringLookup.GetString(24508);
            }
            string name = global::PathUtil.GetFileName(this.Value);
            // A file name equal to the lookup string, compared ignoring case, is reported as an
            // empty name.
            if (name.Equals(global::StringLookup.GetString(40175), global::System.StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }
            return name;
        }
    }
    public string Extension
    {
        get
        {
            if (this.IsEmpty)
            {
                return string.Empty;
            }
            if (this.IsDirectory)
            {
                return global::StringLookup.GetString(24508);
            }
            string name = global::PathUtil.GetFileNameWithoutExtension(this.Value);
            if (name.Equals(global::StringLookup.GetString(40175), global::System.StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }
            return name;
        }
    }
    public global::NodePath DriveRoot
    {
        get
        {
            if (this.IsEmpty)
            {
                return global::NodePath.Empty;
            }
            // The drive text plus ':' gets a trailing slash and goes through the implicit
            // conversion, so the constructor throws if PathUtil does not see the result as
            // absolute.
            return (global::NodePath)global::PathUtil.EnsureTrailingSlash(this.Drive + ':');
        }
    }
    public bool HasParent
    {
        get
        {
            return !string.IsNullOrEmpty(this.ParentPath);
        }
    }
    public global::System.Collections.Generic.IEnumerable<string> Segments
    {
        get
        {
            // Each read calls the factory; what it returns on repeated calls depends on
            // DelegateExtensions.MemoizeOnce.
            return this.segmentsFactory();
        }
    }
    public global::NodePath Parent
    {
        get
        {
            // The empty path and scheme-only paths both yield the shared Empty instance. Other
            // paths convert GetDirectoryName's result, which rerun the constructor's null and
            // absolute-path checks.
            if (this.IsEmpty || global::PathUtil.IsSchemeOnly(this.Value))
            {
                return global::NodePath.Empty;
            }
            return (global::NodePath)global::PathUtil.GetDirectoryName(this.Value);
        }
    }
    public string ParentPath
    {
        get
        {
            if (!this.IsEmpty)
            {
                return global::PathUtil.GetExtension(this.Value);
            }
            return string.Empty;
        }
    }
    public static global::System.Collections.Generic.IEqualityComparer<global::NodePath> Comparer
    {
        get
        {
            return global::NodePath.comparer;
        }
    }
    public bool IsEmpty
    {
        get
        {
            return this.isEmpty;
        }
        private set
        {
            this.isEmpty = value;
        }
    }
    /// <summary>
    /// The normalized form that equality, hashing and most PathUtil calls work on; callers outside
    /// the class see Original instead.
    /// </summary>
    private string Value
    {
        get
        {
            return this.value;
        }
        set
        {
            this.value = value;
        }
    }
    public string Drive
    {
        get
        {
            if (!this.IsEmpty)
            {
                return global::PathUtil.GetScheme(this.Value);
            }
            return string.Empty;
        }
    }
    public bool IsDirectory
    {
        get
        {
            return this.isDirectory;
        }
    }
    public string Folder
    {
        get
        {
            return this.folder;
        }
    }
    public string Original
    {
        get
        {
            return this.original;
        }
    }
    public string this[int index]
    {
        get
        {
            // ElementAt walks the segments from the start on every call. An index outside the
            // range throws ArgumentOutOfRangeException.
            return global::System.Linq.Enumerable.ElementAt<string>(this.Segments, index);
        }
    }
    global::System.Collections.IEnumerator global::System.Collections.IEnumerable.GetEnumerator()
    {
        return this.GetEnumerator();
    }
    public global::System.Collections.Generic.IEnumerator<string> GetEnumerator()
    {
        return this.Segments.GetEnumerator();
    }
    public bool Equals(global::NodePath other)
    {
        // Paths that differ only in letter case are equal here, even though their ToString results
        // can differ.
        return other != (global::NodePath)null && other.Value.Equals(this.Value, global::System.StringComparison.OrdinalIgnoreCase);
    }
    public int SegmentCount()
    {
        if (!this.IsEmpty)
        {
            return global::System.Linq.Enumerable.Count<string>(this.Segments);
        }
        return 0;
    }
    public global::NodePath TruncateTo(int index)
    {
        // The empty path accepts only index 0. For any other index SegmentCount is 0, so lastIndex
        // is -1 and every index throws below.
        if (this.IsEmpty && index == 0)
        {
            return this;
        }
        int lastIndex = this.SegmentCount() - 1;
        if (index < 0 || index > lastIndex)
        {
            throw new global::System.ArgumentOutOfRangeException(global::StringLookup.GetString(40310));
        }
        // Example: a path with three segments has lastIndex 2. Index 2 returns this instance, and
        // index 0 keeps only the first segment.
        if (index == lastIndex)
        {
            return this;
        }
        // Take(index + 1) keeps segments 0 through index, and PathUtil.Combine joins them into the
        // new path.
        string[] segments = global::System.Linq.Enumerable.ToArray<string>(global::System.Linq.Enumerable.Take<string>(this.Segments, index + 1));
        return (global::NodePath)global::PathUtil.Combine(segments);
    }
    public override bool Equals(object obj)
    {
        if (object.ReferenceEquals((object)null, obj))
        {
            return false;
        }
        if (object.ReferenceEquals((object)this, obj))
        {
            return true;
        }
        // Requires the exact same runtime type, which matches the type check in PathComparer.
        if (obj.GetType() != base.GetType())
        {
            return false;
        }
        return this.Equals((global::NodePath)obj);
    }
    public override int GetHashCode()
    {
        return global::System.StringComparer.OrdinalIgnoreCase.GetHashCode(this.Value);
    }
    public global::NodePath Append(string name)
    {
        // On the empty path the name is never checked, so even a null name returns Empty
        // unchanged.
        if (this.IsEmpty)
        {
            return this;
        }
        if (string.IsNullOrEmpty(name))
        {
            throw new global::System.ArgumentException(global::StringLookup.GetString(40297));
        }
        return (global::NodePath)global::PathUtil.Combine(new string[] { this.Value, name });
    }
    public global::NodePath WithExtension(string extension)
    {
        // The empty path returns before the directory and argument checks, so no exception is
        // thrown for it.
        if (this.IsEmpty)
        {
            return this;
        }
        if (this.isDirectory)
        {
            throw new global::Rebex.IO.FileSystem.NodePathException(global::StringLookup.GetString(40288));
        }
        if (string.IsNullOrEmpty(extension))
        {
            throw new global::System.ArgumentException(global::StringLookup.GetString(40246));
        }
        string suffix = extension;
        // Example: "txt" becomes ".txt", while ".txt" is used as given.
        if (suffix[0] != '.')
        {
            suffix = '.' + suffix;
        }
        string path = global::PathUtil.TrimTrailingSlash(this.Value);
        // A single trailing '.' is dropped before the suffix is appended, so "/a/file." with "txt"
        // gives "/a/file.txt" rather than two dots.
        if (global::System.Linq.Enumerable.Last<char>(path) == '.')
        {
            path = path.Substring(0, path.Length - 1);
        }
        return (global::NodePath)(path + suffix);
    }
    public global::NodePath ChangeExtension(string extension)
    {
        // Because WithExtension runs last, this method throws for directories and for a null or
        // empty extension, just as WithExtension does.
        return this.WithoutExtension().WithExtension(extension);
    }
    public global::NodePath WithoutExtension()
    {
        if (!this.HasParent || global::PathUtil.IsSchemeOnly(this.Value))
        {
            return this;
        }
        string[] parts = new string[1];
        // The new path is the directory name with a trailing slash, followed by the file name
        // without its extension.
        parts[0] = global::PathUtil.EnsureTrailingSlash(global::PathUtil.GetDirectoryName(this.Value)) + global::PathUtil.GetFileNameWithoutExtension(this.Value);
        return (global::NodePath)global::PathUtil.Combine(parts);
    }
    public string RootPrefix()
    {
        if (this.IsEmpty)
        {
            return string.Empty;
        }
        // Works from the caller's original text with its scheme stripped by PathUtil, then
        // prefixes '/'.
        return '/' + global::PathUtil.StripScheme(this.original);
    }
    public bool StartsWith(global::NodePath other)
    {
        if (other == (global::NodePath)null)
        {
            throw new global::System.ArgumentNullException(global::StringLookup.GetString(37821));
        }
        if (other.IsEmpty)
        {
            // An empty prefix matches only an empty path; a non-empty path never starts with the
            // empty path.
            return this.IsEmpty;
        }
        if (this.IsEmpty)
        {
            return false;
        }
        return this.Value.StartsWith(other.Value, global::System.StringComparison.OrdinalIgnoreCase);
    }
    public static bool operator ==(global::NodePath left, global::NodePath right)
    {
        // object.Equals returns true for two nulls and false when only one side is null; otherwise
        // it calls the virtual Equals above.
        return object.Equals((object)left, (object)right);
    }
    public static bool operator !=(global::NodePath left, global::NodePath right)
    {
        return !object.Equals((object)left, (object)right);
    }
    public override string ToString()
    {
        return this.original;
    }
    public static explicit operator string(global::NodePath path)
    {
        // Returns the original text, which is null for the empty path; a null argument throws
        // NullReferenceException.
        return path.original;
    }
    public static implicit operator global::NodePath(string path)
    {
        // Every string-to-path conversion runs the full constructor, including its null and
        // absolute-path checks.
        return new global::NodePath(path);
    }
    public static global::NodePath FromSegments(params string[] segments)
    {
        return (global::NodePath)global::PathUtil.Combine(segments);
    }
    public static global::NodePath CombineWith(global::NodePath basePath, params string[] segments)
    {
        // The base path's original text, not its normalized Value, is placed in front of the
        // segments before PathUtil.Combine joins them.
        return (global::NodePath)global::PathUtil.Combine(global::System.Linq.Enumerable.ToArray<string>(global::SequenceExtensions.Prepend<string>(segments, basePath.original)));
    }
    public static global::NodePath Combine(string basePath, params string[] segments)
    {
        // Unlike FromSegments and CombineWith, this joins through PathUtil.CombineUri.
        return (global::NodePath)global::PathUtil.CombineUri(global::System.Linq.Enumerable.ToArray<string>(global::SequenceExtensions.Prepend<string>(segments, basePath)));
    }
    public global::VirtualPath GetNavigator()
    {
        return this.navigator;
    }
    public static bool IsNullOrEmpty(global::NodePath path)
    {
        return path == (global::NodePath)null || path.IsEmpty;
    }
    /// <summary>
    /// As an iterator, none of this runs until Segments is enumerated.
    /// </summary>
    private global::System.Collections.Generic.IEnumerable<string> EnumerateSegments()
    {
        if (this.IsEmpty)
        {
            yield break;
        }
        string[] segments = global::System.Linq.Enumerable.ToArray<string>(global::PathUtil.SplitSegments(this.Value));
        if (!global::System.Linq.Enumerable.Any<string>(segments))
        {
            // When PathUtil.SplitSegments yields nothing, the whole normalized value is returned
            // as the only segment.
            yield return this.Value;
            yield break;
        }
        // The file name from PathUtil.GetFileName is added after the split segments as the final
        // element.
        global::System.Collections.Generic.IEnumerable<string> remainingSegments = global::System.Linq.Enumerable.Concat<string>(segments, new string[] { global::PathUtil.GetFileName(this.Value) });
        foreach (string segment in remainingSegments)
        {
            yield return segment;
        }
    }
    private sealed class PathComparer : global::System.Collections.Generic.IEqualityComparer<global::NodePath>
    {
        public bool Equals(global::NodePath firstPath, global::NodePath secondPath)
        {
            if (object.ReferenceEquals((object)firstPath, (object)secondPath))
            {
                return true;
            }
            if (object.ReferenceEquals((object)firstPath, (object)null))
            {
                return false;
            }
            if (object.ReferenceEquals((object)secondPath, (object)null))
            {
                return false;
            }
            if (firstPath.GetType() != secondPath.GetType())
            {
                return false;
            }
            return string.Equals(firstPath.Value, secondPath.Value, global::System.StringComparison.OrdinalIgnoreCase);
        }
        public int GetHashCode(global::NodePath obj)
        {
            // A null Value hashes to 0, which keeps this consistent with Equals for that case.
            if (obj.Value == (string)null)
            {
                return 0;
            }
            return global::System.StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Value);
        }
        public PathComparer()
        {
        }
    }
}
