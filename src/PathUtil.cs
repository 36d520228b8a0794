/*
 * Provides string helpers for slash-separated paths with an optional scheme prefix: checking them
 * against two regexes, splitting them into scheme, directory, file name and extension, joining
 * parts, resolving relative paths against a NodePath base, and filtering sequences by simple name
 * patterns. The only shared state is the set of readonly separators and regexes built once at type
 * initialization, so every method is static and keeps no state between calls. Helpers build on one
 * another: StripScheme relies on EnsureTrailingSlash and TrimTrailingSlash, and
 * GetFileNameWithoutExtension combines GetFileName with GetExtension. A few helpers convert
 * between strings and UTF-8 MemoryStreams.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;

#pragma warning disable 1591

/// <summary>
/// Core functionality concerning handling physical file paths.
/// </summary>
internal static class PathUtil
{
    public const string CurrentDirSegment = ".";
    public const string ParentDirSegment = "..";
    public const string VolumeSeparator = ":";
    public const string InvalidPathMessage = "Invalid path";

    public const char WindowsSeparator = '\\';
    public const string EndOfFileMarker = "*______EOF______*";
    public const string Wildcard = "*";
    private const int NoIndexFound = -1;
    private const int FullProtocolSpecifierLenght = 2;
    public const string AbsolutePathPattern = @"^[^\/\\:\n\r\*\?]+:\/(?:[^\/\\:\n\r\*\?]\/?)*$";

    /// <summary>
    /// Same character rules as the absolute pattern, but with no scheme and at most one leading
    /// slash; "/a/b", "a/" and the empty string all match, while "a//b" and "c:/x" do not.
    /// </summary>
    public const string RelativePathPattern = @"^\/?(?:[^\/\\:\n\r\*\?]\/?)*$";

    private const string PatternEnd = "$";
    private const string PatternStart = "^";
    private const int SeparatorLength = 1;
    private const int LastCharOffset = 1;

    /// <summary>
    /// Index 0 ('/') is the separator that TrimLeadingSlash and TrimTrailingSlash strip;
    /// IsValidName rejects any of the three characters.
    /// </summary>
    public static readonly char[] PathSeparators = new[] { '/', ':', '\\' };
    public static readonly string SchemeSeparator = StringUtilities.Format(StringLookup.GetString(37758), new object[] { ':', '/' });
    private static readonly string _replacedAnyPartOfFilenamePattern = Regex.Escape("^");
    private static readonly string _replacedAnyFilenameCharacterPattern = Regex.Escape(".");

    private static readonly Regex SimpleUriRegex = new Regex(AbsolutePathPattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex RelativeUriRegex = new Regex(RelativePathPattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static bool IsRelativePath(string path)
    {
        return RelativeUriRegex.IsMatch(path);
    }

    public static bool IsAbsolutePath(string path)
    {
        return SimpleUriRegex.IsMatch(path);
    }

    public static IEnumerable<string> SplitSegments(string path)
    {
        if (path == null)
        {
            throw new ArgumentNullException("path");
        }

        path = path.EnsureTrailingSlash();
        string[] parts = path.Split(new char[] { '/' });
        // The loop stops two short because the trailing slash added above leaves an empty last
        // element; for example "a/b" becomes "a/b/", splits to ["a","b",""], and only "a" is
        // yielded, so the final segment is left out.
        for (int i = 0; i < parts.Length - 2; i++)
        {
            yield return parts[i];
        }
    }

    public static string GetVirtualPathExtension(NodePath path)
    {
        return GetExtension((string)path);
    }

    public static string StripScheme(this string path)
    {
        if (path == null)
        {
            throw new ArgumentNullException("path");
        }

        if (path == string.Empty)
        {
            return path;
        }

        // The trailing-slash state is remembered first, because the search below runs on a copy
        // that always ends with '/'.
        bool endsWithSlash = EndsWithSlash(path);
        string finalPath = EnsureTrailingSlash(path);

        int indexOfR = finalPath.IndexOf(SchemeSeparator, StringComparison.OrdinalIgnoreCase);
        // With no scheme separator the input comes back unchanged, not the slash-appended copy.
        if (indexOfR == NoIndexFound) return path;

        // return the rest of the path behind the scheme separator
        string normalizedPath = finalPath.Substring(indexOfR + SchemeSeparator.Length);

        // Without this, "s:/a" would come back as "a/"; the slash added for the search is removed
        // again when the input had none.
        if (!endsWithSlash)
            return TrimTrailingSlash(normalizedPath);
        return normalizedPath;
    }

    public static string TrimVolumeSeparator(this string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            throw new ArgumentNullException("path");
        }

        // TrimEnd removes every trailing colon, so "c::" becomes "c". Null or empty input throws
        // even though TrimEnd could cope with it.
        return path.TrimEnd(':');
    }

    public static string GetDirectoryName(this string path)
    {
        if (path == null)
        {
            throw new ArgumentNullException("path");
        }

        // A path ending in the scheme separator is already a root, so it is its own directory.
        if (IsURISIgnoreProtocol(path))
        {
            return path;
        }

        // When the path ends in '/', two characters are dropped (the slash and the last name
        // character), so the last-slash search lands before the final segment; for example
        // "a/b/cd/" becomes "a/b/c" and the result is "a/b".
        var subpath = EndsWithRootFolderChar(path) ? path.Substring(0, path.Length - FullProtocolSpecifierLenght) : path;

        var indexOfSlash = subpath.LastIndexOf('/');
        if (indexOfSlash == NoIndexFound)
        {
            return string.Empty;
        }

        // A parent that is blank or starts with ':' (what is left of a bare scheme) becomes the
        // empty string.
        string parentFolder = RemoveForbiddenLeadingChars(subpath.Substring(0, indexOfSlash));
        return parentFolder;
    }

    public static string GetFileName(this string path)
    {
        if (path == null)
        {
            throw new ArgumentNullException("path");
        }

        var lastChar = path[path.Length - LastCharOffset];
        // One trailing slash is ignored, so "a/b/" gives "b"; a path with no slash at all gives
        // the empty string below.
        string urlWithoutTrailingSlash = lastChar == '/' ? path.Substring(0, path.Length - LastCharOffset) : path;

        var indexOfSlash = urlWithoutTrailingSlash.LastIndexOf('/');

        if (indexOfSlash == NoIndexFound)
        {
            return string.Empty;
        }

        string fileName = urlWithoutTrailingSlash.Substring(indexOfSlash + 1);
        return RemoveForbiddenLeadingChars(fileName);
    }

    public static string GetScheme(this string path)
    {
        if (path == null)
        {
            throw new ArgumentNullException("path");
        }

        // The scheme is the text before the first ':'; "s:/x" gives "s". A path with no colon, or
        // with a blank prefix, gives the empty string.
        int protocolSubstringEnd = path.IndexOf(VolumeSeparator.ToCharArray()[0]);
        if (protocolSubstringEnd == NoIndexFound)
        {
            return string.Empty;
        }

        string protocol = path.Substring(0, protocolSubstringEnd);
        if (!StringUtilities.IsBlank(protocol))
            return protocol;
        return string.Empty;
    }

    public static string Combine(params string[] paths)
    {
        var result = new StringBuilder();
        for (int i = 0; i < paths.Length; i++)
        {
            var path = paths[i];

            // Null or empty parts are skipped, but a slash is still added after any earlier part
            // that is not last, so Combine("a", "") gives "a/".
            if (!string.IsNullOrEmpty(path))
            {
                result.Append(path);

                // otherwise we will end up with forbidden adjacent
                // ///// characters....
                if (!path.EndsWithSlash() && !IsLastPath(paths, i))
                {
                    result.Append('/');
                }
            }
        }
        return result.ToString();
    }

    /// <summary>
    /// Combine uri and relative (to it) path
    /// </summary>
    /// <param name="paths"></param>
    /// <returns></returns>
    public static string CombineUri(params string[] paths)
    {
        var result = new StringBuilder();
        bool appended = false;
        for (int i = 0; i < paths.Length; i++)
        {
            string path = paths[i];

            // Only the first element is used as the scheme and is followed by ":/"; every later
            // element is treated as a path segment.
            if (!appended)
            {
                result.Append(path);
                result.Append(':');
                result.Append('/');
                appended = true;
            }
            else
            {
                string trimmedPath = path;
                // Exactly one leading slash is removed, because ":/" or the previous segment's
                // slash already supplies it.
                if (StartsWithForbiddenPairOfCharacters(trimmedPath))
                {
                    trimmedPath = trimmedPath.Substring(SeparatorLength);
                }

                result.Append(trimmedPath);

                // For example CombineUri("s", "/dir", "f.txt"): "s:/" then "dir", a slash because
                // "/dir" does not end in '/' and is not last, then "f.txt", giving "s:/dir/f.txt".
                if (EndsWithForbiddenPairOfCharacters(paths, trimmedPath, path, i))
                {
                    result.Append('/');
                }
            }
        }

        return result.ToString();
    }

    private static bool EndsWithForbiddenPairOfCharacters(string[] paths, string trimmedPath, string path, int i)
    {
        if (string.IsNullOrEmpty(trimmedPath))
        {
            return false;
        }

        // The check uses the untrimmed element; it cannot be empty here, because an empty trimmed
        // element has already returned false.
        if (path.Last().Equals('/'))
        {
            return false;
        }

        return !IsLastPath(paths, i);
    }

    private static bool StartsWithForbiddenPairOfCharacters(string path)
    {
        return !string.IsNullOrEmpty(path) && path[0].Equals('/');
    }

    public static IEnumerable<T> WhereMatching<T>(this IEnumerable<T> sequence, Func<T, string> selector, string pattern)
    {
        if (sequence == null)
        {
            throw new ArgumentNullException("sequence");
        }
        if (selector == null)
        {
            throw new ArgumentNullException("selector");
        }
        if (pattern == null)
        {
            throw new ArgumentNullException("pattern");
        }
        // A pattern of "." or "" means no filter, and the original sequence is returned as it
        // stands rather than wrapped.
        if (pattern == "." || pattern.Equals(string.Empty))
        {
            return sequence;
        }
        // Argument checks run straight away here, because Merge2 is an iterator and would not run
        // its code until the result is enumerated.
        return Merge2(sequence, selector, pattern);
    }

    /// <summary>
    /// Returns only strings which pattern is matching given matching pattern
    /// </summary>
    /// <param name="sequence"></param>
    /// <param name="pattern"></param>
    /// <returns></returns>
    public static IEnumerable<string> WhereMatchingPattern(this IEnumerable<string> sequence, string pattern)
    {
        if (sequence == null)
        {
            throw new ArgumentNullException("sequence");
        }
        if (pattern == null)
        {
            throw new ArgumentNullException("pattern");
        }
        if (pattern == "." || pattern.Equals(string.Empty))
        {
            return sequence;
        }
        // As in WhereMatching, the checks happen here so that they run eagerly, before the
        // deferred Filter2 iterator.
        return Filter2(sequence, pattern);
    }

    public static bool IsValidName(string filename, string protocol = null)
    {
        if (string.IsNullOrEmpty(filename))
        {
            return false;
        }

        // The bare scheme form "protocol:" counts as a valid name, compared ignoring case, even
        // though it contains the ':' separator.
        if (protocol != null && filename.Equals(protocol + ':', StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var indexOf = filename.IndexOfAny(PathSeparators);
        return indexOf == NoIndexFound;
    }

    public static string EnsureTrailingSlash(this string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            // Null and empty input both throw ArgumentException, not ArgumentNullException.
            throw new ArgumentException(InvalidPathMessage);
        }
        string location = path;
        if (!EndsWithSlash(path))
        {
            location = path + '/';
        }

        return location;
    }

    public static string EnsureLeadingSlash(this string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            throw new ArgumentException(InvalidPathMessage);
        }
        string location = path;
        // not to double or triple slash
        if (path[0] != '/')
        {
            location = '/' + location;
        }

        return location;
    }

    public static bool EndsWithSlash(this string path)
    {
        // Null or empty input gives false instead of throwing, so callers such as Combine can pass
        // any string.
        if (string.IsNullOrEmpty(path))
            return false;
        return path[path.Length - 1] == '/';
    }

    public static NodePath ResolveAgainst(this string path, NodePath uriBase)
    {
        if (path == null)
        {
            throw new ArgumentNullException("path");
        }
        if (uriBase == null)
        {
            throw new ArgumentNullException("uriBase");
        }

        // An empty path or a lone "/" resolves to the base itself, as a new NodePath built from
        // its Original string.
        if (path == string.Empty || (path.Length == 1 && path.First() == '/'))
        {
            return (NodePath)uriBase.Original;
        }

        string location;
        // Any colon counts as a scheme (see HasScheme), so such a path is taken as already
        // absolute and the base is ignored.
        if (path.HasScheme())
        {
            location = path;
        }
        else
        {
            // Leading slashes are removed before the path goes to the base's Append, so "/x" and
            // "x" resolve the same way.
            location = uriBase.Append(path.TrimLeadingSlash()).Original;
        }

        return (NodePath)location;
    }

    public static bool HasScheme(this string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        return path.IndexOf(VolumeSeparator.ToCharArray()[0]) > NoIndexFound;
    }

    public static string TrimLeadingSlash(this string path)
    {
        if (path == null)
        {
            throw new ArgumentNullException("path");
        }

        // TrimStart removes every leading '/', so "//a" becomes "a".
        var trimmedPath = path.TrimStart(PathSeparators[0]);
        return trimmedPath;
    }

    public static string TrimTrailingSlash(this string path)
    {
        if (path == null)
        {
            throw new ArgumentNullException("path");
        }

        // TrimEnd removes every trailing '/', so "a//" becomes "a".
        var trimmedPath = path.TrimEnd(PathSeparators[0]);
        return trimmedPath;
    }

    public static Stream OpenStream(this NodePath content)
    {
        // The NodePath is converted to its string form, and that text, not any file content, is
        // UTF-8 encoded into a new in-memory stream.
        return ((string)content).ToStream();
    }

    public static Stream ToStream(this string content)
    {
        if (content == null)
        {
            throw new ArgumentNullException("content");
        }

        return new MemoryStream(Encoding.UTF8.GetBytes(content));
    }

    public static string ReadAllText(this Stream stream)
    {
        if (stream == null)
        {
            throw new ArgumentNullException("stream");
        }

        long position = stream.Position;
        // The stream is rewound so that the text is read from the start whatever was read before;
        // its previous position is not restored.
        if (position != 0)
        {
            stream.Position = 0;
        }

        var buffer = new byte[stream.Length];
        // A single Read call fills a buffer sized to the whole stream length, and the bytes are
        // then decoded as UTF-8.
        stream.Read(buffer, 0, (int)stream.Length);

        return Encoding.UTF8.GetString(buffer);
    }

    public static string NormalizeSeparators(this string url)
    {
        if (url == null)
        {
            throw new ArgumentNullException("url");
        }

        return url.Replace('\\', '/');
    }

    public static string GetExtension(this string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return string.Empty;
        }

        // Trailing slashes are trimmed first, so "x.txt/" gives ".txt".
        var trimmedPath = path.TrimTrailingSlash();

        var dotIndex = trimmedPath.LastIndexOf('.');
        // The loop body runs at most once: it either breaks or returns, so this works as an
        // if-statement.
        while (dotIndex != NoIndexFound)
        {
            // A name ending in '.' (such as "." or "..") has no extension.
            if (EndsWithCurrentFolderChar(trimmedPath))
            {
                break;
            }

            var separatorIndex = trimmedPath.LastIndexOf('/');
            // A dot before the last slash belongs to a directory, so "a.b/c" gives "" while
            // "d/f.tar.gz" gives ".gz".
            if (separatorIndex > dotIndex)
            {
                break;
            }

            return trimmedPath.Substring(dotIndex);
        }
        return string.Empty;
    }

    public static bool IsSchemeOnly(this string path)
    {
        return IsAbsolutePath(path) && path.EndsWith(SchemeSeparator);
    }

    public static string GetFileNameWithoutExtension(this string path)
    {
        var fileName = GetFileName(path);

        if (string.IsNullOrEmpty(fileName))
        {
            return string.Empty;
        }

        // The extension comes from the full path, but it always lies inside the final segment, so
        // cutting its length off the file name works: "dir/a.txt" gives "a".
        string extension = path.GetExtension();

        if (!string.IsNullOrEmpty(extension))
            return fileName.Substring(0, fileName.Length - extension.Length);

        return fileName;
    }

    /// <summary>
    /// Asks whether the last value in ellipses is processed
    /// </summary>
    /// <param name="passedPaths">set of all the paths</param>
    /// <param name="i">current index</param>
    /// <returns></returns>
    private static bool IsLastPath(string[] passedPaths, int i)
    {
        return i == passedPaths.Length - 1;
    }

    private static IEnumerable<T> Merge2<T>(IEnumerable<T> sequence, Func<T, string> selector, string pattern)
    {
        var regex = CreateRegex(pattern);

        foreach (var item in sequence)
        {
            var str = selector(item);

            bool isMatching = regex.IsMatch(str);
            if (!isMatching)
            {
                continue;
            }

            yield return item;
        }
    }

    private static bool EndsWithCurrentFolderChar(string path)
    {
        return path.Last() == '.';
    }

    private static bool EndsWithRootFolderChar(string path)
    {
        return path[path.Length - 1] == '/';
    }

    private static IEnumerable<string> Filter2(IEnumerable<string> sequence, string matchingPattern)
    {
        var regex = CreateRegex(matchingPattern);

        foreach (var item in sequence)
        {
            bool isMatching = regex.IsMatch(item);
            if (!isMatching)
            {
                continue;
            }

            yield return item;
        }
    }

    private static Regex CreateRegex(string matchingPattern)
    {
        string regexPattern = Regex.Escape(matchingPattern);
        // Because the pattern is escaped first, '^' in the user pattern becomes ".*" (any run of
        // characters), while dots and other characters stay literal; for example "a^.txt" becomes
        // "^a.*\.txt$". The regex is anchored, so the whole string must match.
        var pattern = PatternStart + regexPattern.Replace(_replacedAnyPartOfFilenamePattern, ".*").Replace(_replacedAnyFilenameCharacterPattern, @"\.") + PatternEnd;
        return new Regex(pattern);
    }

    private static string RemoveForbiddenLeadingChars(string input)
    {
        if (StringUtilities.IsBlank(input))
        {
            return string.Empty;
        }

        // A leading ':' marks what is left of a scheme, which is not treated as a name.
        if (input[0].Equals(':'))
        {
            return string.Empty;
        }

        return input;
    }

    private static bool IsURISIgnoreProtocol(string path)
    {
        bool endsWith = path.EndsWith(SchemeSeparator);
        return endsWith;
    }
}
#pragma warning restore 1591
