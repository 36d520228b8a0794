/*
 * A public path type layered on an internal NodePath. The string constructor accepts only relative
 * paths, trims a leading slash and combines the rest onto a fixed first segment. Segments, Depth,
 * the indexer and GetAncestor then hide or account for that first segment. Equality, hashing,
 * StartsWithPath and the static comparer all work on one private normal string form, compared with
 * ordinal ignore-case rules, so these operations always agree with one another.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Represents a path to a node (file or directory).
/// </summary>
public sealed class VirtualPath : IEnumerable<string>, IEquatable<VirtualPath>
{
    private const string _filePathPlaceholder = "placeholder";

    /// <summary>
    /// GetSeparatorChars returns a fresh copy made by ToArray, so callers cannot alter this shared
    /// array.
    /// </summary>
    private static readonly char[] _defaultNodeSeparator = NodePath.InvalidChars;

    /// <summary>
    /// Represents the empty path (that is, a path that does not include any nodes).
    /// </summary>
    public static readonly VirtualPath Empty = new VirtualPath(string.Empty);

    public const char Separator = '/';
    public const string SeparatorText = "/";

    /// <summary>
    /// Initializes a new <see cref="VirtualPath"/>.
    /// </summary>
    /// <param name="path">A string representing a path to a node.</param>
    public VirtualPath(string path)
    {
        // Null is rejected. The empty string goes straight to NodePath.Empty with no validation,
        // while any other string passes through Initialize.
        if (path == null)
            throw new ArgumentNullException(StringLookup.GetString(37781));

        if (path.Equals(string.Empty))
            LowLevelPath = NodePath.Empty;
        else
            Initialize(path);
    }

    /// <summary>
    /// Wraps an existing NodePath without any validation; the derived-path methods below use this
    /// constructor.
    /// </summary>
    internal VirtualPath(NodePath path)
    {
        if (path == null)
            throw new ArgumentNullException(StringLookup.GetString(37770));

        LowLevelPath = path;
    }

    public string Prefix
    {
        get
        {
            if (LowLevelPath.IsDirectory)
                return string.Empty;

            return LowLevelPath.FileName;
        }
    }

    public string Suffix
    {
        get
        {
            if (LowLevelPath.IsDirectory)
                return string.Empty;

            return LowLevelPath.Extension;
        }
    }

    public bool IsRooted
    {
        get { return LowLevelPath.HasParent; }
    }

    public IEnumerable<string> Segments
    {
        get
        {
            // Skip(1) drops the fixed first segment that Initialize prepends. Enumeration, the
            // indexer and Depth therefore see only the caller's segments.
            return LowLevelPath.Segments.Skip(1);
        }
    }

    public VirtualPath Parent
    {
        get { return new VirtualPath(LowLevelPath.Parent); }
    }

    public string Name
    {
        get
        {
            return LowLevelPath.ParentPath;
        }
    }

    public bool IsRoot
    {
        get
        {
            return LowLevelPath.IsEmpty;
        }
    }

    public string FullPath
    {
        get
        {
            return LowLevelPath.Folder;
        }
    }

    public bool IsEmpty
    {
        get
        {
            return LowLevelPath.IsDirectory;
        }
    }

    /// <summary>
    /// Gets the node at the specified index in this <see cref="VirtualPath"/> instance.
    /// </summary>
    /// <param name="index">An index into this <see cref="VirtualPath"/> instance.</param>
    /// <returns>Node with the specified index.</returns>
    [System.Runtime.CompilerServices.IndexerName("Node")]
    public string this[int index]
    {
        get
        {
            // ElementAt walks the sequence on every call, so the cost grows with the index. An
            // index out of range throws ArgumentOutOfRangeException.
            return Segments.ElementAt(index);
        }
    }

    public static IEqualityComparer<VirtualPath> Comparer
    {
        get { return _pathEqualityComparer; }
    }

    public static char[] GetSeparatorChars()
    {
        return _defaultNodeSeparator.ToArray();
    }

    /// <summary>
    /// Gets the number of nodes in this <see cref="VirtualPath"/> instance.
    /// </summary>
    public int Depth
    {
        get
        {
            // Subtracts the fixed first segment and clamps at zero. For example, three NodePath
            // segments give a Depth of 2, and no segments give 0.
            if (LowLevelPath.SegmentCount() == 0)
                return 0;

            return LowLevelPath.SegmentCount() - 1;
        }
    }

    private string NormalPath
    {
        get
        {
            // Root maps to the empty string. Every path whose NodePath reports IsDirectory maps to
            // the same looked-up string, so all such paths compare equal and hash alike. Other
            // paths use FullPath after PathUtil's leading- and trailing-slash helpers.
            if (IsRoot)
                return string.Empty;

            if (LowLevelPath.IsDirectory)
                return StringLookup.GetString(24508);

            return PathUtil.EnsureLeadingSlash(PathUtil.EnsureTrailingSlash(FullPath));
        }
    }

    private NodePath LowLevelPath
    {
        get;
        set;
    }

    public IEnumerator<string> GetEnumerator()
    {
        return Segments.GetEnumerator();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    public bool Equals(VirtualPath other)
    {
        // Compares normal forms with ordinal ignore-case rules, so paths differing only in letter
        // case are equal.
        return other != null && NormalPath.Equals(other.NormalPath, StringComparison.OrdinalIgnoreCase);
    }

    public VirtualPath GetAncestor(int count)
    {
        // Adds one so the hidden first segment is kept as well. For example, count 2 keeps that
        // segment plus the first two visible ones.
        int e = count + 1;

        return new VirtualPath(LowLevelPath.TruncateTo(e));
    }

    public override bool Equals(object obj)
    {
        if (object.ReferenceEquals(null, obj))
            return false;

        if (object.ReferenceEquals(this, obj))
            return true;

        if (obj.GetType() == this.GetType())
            return Equals((VirtualPath)obj);

        return false;
    }

    public VirtualPath Combine(string path)
    {
        return new VirtualPath(LowLevelPath.Append(path));
    }

    public VirtualPath Resolve(string path)
    {
        return new VirtualPath(LowLevelPath.WithExtension(path));
    }

    public VirtualPath ResolveSibling(string path)
    {
        return GetParentPath().Resolve(path);
    }

    public VirtualPath GetParentPath()
    {
        // A path whose NodePath reports IsDirectory is returned as the same instance.
        if (LowLevelPath.IsDirectory)
            return this;

        return new VirtualPath(LowLevelPath.WithoutExtension());
    }

    public bool StartsWithPath(VirtualPath other)
    {
        if (other == null)
            throw new ArgumentNullException(StringLookup.GetString(37821));

        // Root handling: root starts with root; a non-root path never starts with root; root never
        // starts with a non-root path.
        if (IsRoot || other.IsRoot)
        {
            if (other.IsRoot)
                return IsRoot;

            return false;
        }

        // A plain string prefix test on the normal forms, ignoring case.
        return NormalPath.StartsWith(other.NormalPath, StringComparison.OrdinalIgnoreCase);
    }

    public static bool operator ==(VirtualPath left, VirtualPath right)
    {
        return object.Equals(left, right);
    }

    public static bool operator !=(VirtualPath left, VirtualPath right)
    {
        return !object.Equals(left, right);
    }

    public override string ToString()
    {
        return FullPath;
    }

    public static explicit operator string(VirtualPath path)
    {
        // A null path throws NullReferenceException here, because FullPath is read without a null
        // check.
        return path.FullPath;
    }

    public static implicit operator VirtualPath(string path)
    {
        // The conversion goes through the validating string constructor, so a null or rejected
        // string throws at the point of conversion.
        return new VirtualPath(path);
    }

    public static VirtualPath Of(params string[] parts)
    {
        return (VirtualPath)PathUtil.Combine(parts);
    }

    public static bool IsNullOrRoot(VirtualPath path)
    {
        if (path == null)
            return true;

        return path.IsRoot;
    }

    public override int GetHashCode()
    {
        // Uses the same normal form and comparer as Equals, so equal paths always hash alike.
        return StringComparer.OrdinalIgnoreCase.GetHashCode(NormalPath);
    }

    internal NodePath GetNode()
    {
        return LowLevelPath;
    }

    private void Initialize(string path)
    {
        // Throw never returns, so parsing below is attempted only for strings that PathUtil
        // accepts as relative.
        if (!PathUtil.IsRelativePath(path))
            Throw(path);

        try
        {
            string[] parts = new string[1] { PathUtil.TrimLeadingSlash(path) };
            // The supplied path is trimmed of a leading slash and combined onto a fixed looked-up
            // first segment.
            LowLevelPath = NodePath.Combine(StringLookup.GetString(37811), parts);
        }
        catch (Rebex.IO.FileSystem.NodePathException)
        {
            // A NodePathException from parsing is replaced with one that names the caller's
            // original string. Other exception types pass through unchanged.
            Throw(path);
        }
    }

    private static void Throw(string path)
    {
        throw new Rebex.IO.FileSystem.NodePathException(
            StringUtilities.Format(StringLookup.GetString(37799), new object[] { StringLookup.GetString(40031), path }));
    }

    private static readonly IEqualityComparer<VirtualPath> _pathEqualityComparer = new VirtualPath.PathEqualityComparer();

    private sealed class PathEqualityComparer : IEqualityComparer<VirtualPath>
    {
        public bool Equals(VirtualPath firstPath, VirtualPath secondPath)
        {
            if (object.ReferenceEquals(firstPath, secondPath))
                return true;

            if (object.ReferenceEquals(firstPath, null))
                return false;

            if (object.ReferenceEquals(secondPath, null))
                return false;

            // VirtualPath is sealed, so this type check only differs when one side is somehow
            // another type. Two nulls are equal, while GetHashCode(null) throws
            // NullReferenceException.
            if (firstPath.GetType() != secondPath.GetType())
                return false;

            return string.Equals(firstPath.NormalPath, secondPath.NormalPath, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(VirtualPath obj)
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(obj.NormalPath);
        }
    }
}
