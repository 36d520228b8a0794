/*
 * Shared static helpers for path handling, wildcard regexes, argument checks, platform and runtime
 * detection, date comparison and one-shot timers. Several values are computed on first use and
 * cached in static fields: the runtime type, its display name, the runtime version and location,
 * and a lazily computed platform flag. Path helpers take a caller-supplied separator set, and the
 * join helper hands its combined path to the normaliser. Scheduled timers are kept in a shared
 * locked list from scheduling until they fire, and each timer removes itself when it runs. The
 * file also holds small attribute, name-constant and exception types.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;

/// <summary>
/// Holds only static members. The static constructor fills the separator and invalid-character
/// arrays before any member that reads them can run.
/// </summary>
internal static class CoreUtilities
{
    /// <summary>
    /// Fixed run of asterisks that callers can show in place of hidden text.
    /// </summary>
    public const string MaskText = "**********";
    /// <summary>
    /// Cached once from System.IO.Path. Public getters hand out clones, so these arrays are never
    /// exposed for writing.
    /// </summary>
    private static readonly char[] invalidPathChars;
    private static readonly char[] invalidFileNameChars;
    public static readonly char[] DirectorySeparators;
    public static readonly char[] PathSeparators;
    public static readonly char[] SlashAndBackslash;
    public static readonly char[] WildcardChars;
    /// <summary>
    /// Holds the cached result of ResolveRuntimeType, which can be null. runtimeTypeResolved
    /// records that a lookup already happened, so a failed lookup is not repeated.
    /// </summary>
    private static Type runtimeType;
    private static bool runtimeTypeResolved;
    /// <summary>
    /// Evaluated at most once through ComputeWindows8Flag and read through IsWindows8Cached.
    /// </summary>
    private static readonly Lazy<bool> windows8Flag;
    /// <summary>
    /// Caches the string returned by the reflected static method. It stays null until a non-null
    /// result is obtained.
    /// </summary>
    private static string runtimeDisplayName;
    private static Version runtimeVersion;
    public static readonly Version ZeroVersion;
    private static string runtimeLocation;
    private static readonly LinkedList<Timer> ActiveTimers;  // timers to avoid GC on .NET 4.5. http://connect.microsoft.com/VisualStudio/feedback/details/1627282/

    static CoreUtilities()
    {
        
        {
            SlashAndBackslash = new char[] { '/', '\\' };
            WildcardChars = new char[] { '*', '?' };
            windows8Flag = new Lazy<bool>(ComputeWindows8Flag);
            ZeroVersion = new Version(0, 0, 0, 0);
            ActiveTimers = new LinkedList<Timer>();
            invalidPathChars = System.IO.Path.GetInvalidPathChars();
            invalidFileNameChars = System.IO.Path.GetInvalidFileNameChars();
            // When the alternate separator equals the primary one, the arrays get a single entry
            // instead of a duplicate, so splits and trims see each character once.
            if (PrimarySeparator == AltSeparator)
            {
                DirectorySeparators = new char[] { PrimarySeparator };
                PathSeparators = new char[] { PrimarySeparator, VolumeSeparator };
            }
            else
            {
                DirectorySeparators = new char[] { PrimarySeparator, AltSeparator };
                PathSeparators = new char[] { PrimarySeparator, AltSeparator, VolumeSeparator };
            }
        }
    }

    public static System.Globalization.CultureInfo InvariantCulture
    {
        get { return System.Globalization.CultureInfo.InvariantCulture; }
    }

    /// <summary>
    /// Wildcard regex anchored at both ends, so the pattern must match the whole input.
    /// </summary>
    public static Regex CreateWildcardRegex(string pattern, bool ignoreCase)
    {
        return CreateWildcardRegexWithOptions(pattern, ignoreCase, true, true);
    }

    /// <summary>
    /// Regex.Escape first makes every metacharacter in the pattern literal. The replacements then
    /// turn two escaped sequences back into regex text, so only those sequences gain special
    /// meaning. Optional looked-up anchors are added at the start and end.
    /// </summary>
    public static Regex CreateWildcardRegexWithOptions(string pattern, bool ignoreCase, bool anchorStart, bool anchorEnd)
    {
        RegexOptions options = RegexOptions.None;
        string escaped = System.Text.RegularExpressions.Regex.Escape(pattern);
        pattern = escaped;
        pattern = pattern.Replace(StringLookup.GetString(37553), StringLookup.GetString(37556)).Replace(StringLookup.GetString(37542), StringLookup.GetString(18389));
        if (anchorStart)
            pattern = StringLookup.GetString(40281) + pattern;
        if (anchorEnd)
            pattern += StringLookup.GetString(40279);
        if (ignoreCase)
            options |= RegexOptions.IgnoreCase;
        return new System.Text.RegularExpressions.Regex(pattern, options);
    }

    /// <summary>
    /// Strips every trailing directory separator. A path made only of separators, such as "//",
    /// becomes the single primary separator instead of an empty string.
    /// </summary>
    public static string TrimTrailingSeparator(string path)
    {
        string trimmed = path.TrimEnd(DirectorySeparators);
        path = trimmed;
        if (path.Length == 0)
        {
            var separator = PrimarySeparator;
            path = separator.ToString();
        }
        return path;
    }

    public static void ThrowIfNull(object value, string paramName)
    {
        if (value == null)
            throw new System.ArgumentNullException(paramName);
    }

    /// <summary>
    /// A whitespace-only string such as "  " throws ArgumentException, while null throws
    /// ArgumentNullException.
    /// </summary>
    public static void ThrowIfNullOrWhiteSpace(string value, string paramName)
    {
        if (value == null)
            throw new System.ArgumentNullException(paramName);
        if (value.Trim().Length == 0)
            throw new System.ArgumentException(StringLookup.GetString(29646), paramName);
    }

    /// <summary>
    /// Accepts 1 through 65535 inclusive, so port 0 is rejected.
    /// </summary>
    public static void ThrowIfPortOutOfRange(int port, string paramName)
    {
        if (port < 1 || port > 65535)
            throw ExceptionFactory.ArgumentOutOfRange(paramName, port, StringLookup.GetString(29674));
    }

    /// <summary>
    /// A default ArraySegment has a null Array. The given name is passed as the exception message.
    /// </summary>
    public static void ThrowIfArrayNull(System.ArraySegment<byte> segment, string paramName)
    {
        if (segment.Array == null)
            throw new System.ArgumentException(paramName);
    }

    public static void ValidateBufferRange(byte[] buffer, int offset, int count)
    {
        ValidateBufferRangeDetailed(buffer, StringLookup.GetString(20084), offset, StringLookup.GetString(7007), count, StringLookup.GetString(35954));
    }

    /// <summary>
    /// An offset equal to buffer.Length is allowed when count is 0. The end &lt; 0 test catches int
    /// overflow of offset + count. For example, with a 10-byte buffer, offset 8 and count 3 give
    /// end 11, which throws, while offset 10 and count 0 pass.
    /// </summary>
    public static void ValidateBufferRangeDetailed(byte[] buffer, string bufferName, int offset, string offsetName, int count, string countName)
    {
        if (buffer == null)
            throw new System.ArgumentNullException(bufferName);
        if (offset < 0 || offset > buffer.Length)
            throw ExceptionFactory.ArgumentOutOfRange(offsetName, offset, StringLookup.GetString(124905));
        if (count < 0)
            throw ExceptionFactory.ArgumentOutOfRange(countName, count, StringLookup.GetString(36073));
        int end = offset + count;
        if (end < 0 || end > buffer.Length)
            throw ExceptionFactory.ArgumentOutOfRange(countName, count, StringLookup.GetString(124810));
    }

    public static Version GetAssemblyVersion(System.Reflection.Assembly assembly)
    {
        if (assembly == null)
            throw new System.ArgumentNullException(StringLookup.GetString(77379));
        return assembly.GetName().Version;
    }

    /// <summary>
    /// Reads the version out of the assembly-qualified name instead of loading the assembly name.
    /// It returns 0.0 when the marker text is absent.
    /// </summary>
    public static Version GetTypeAssemblyVersion(Type type)
    {
        if (type == null)
            throw new System.ArgumentNullException(StringLookup.GetString(16862));
        string qualifiedName = type.AssemblyQualifiedName;
        string name = qualifiedName;
        int found = name.IndexOf(StringLookup.GetString(123001));
        var start = found;
        if (start < 0)
            return new Version(0, 0);
        // Skips seven characters past the start of the marker. The text up to the next delimiter
        // is then trimmed and parsed, and the Version constructor throws if that text is not a
        // valid version.
        start = start + 7;
        int end = name.IndexOf(StringLookup.GetString(14358), start);
        if (start < 0)
            return new Version(0, 0);
        string versionText = name.Substring(start, end - start).Trim();

        // parse string
        return new Version(versionText);
    }

    public static Version GetLibraryVersion()
    {
        return GetTypeAssemblyVersion(typeof(CoreUtilities));
    }

    /// <summary>
    /// Fills a looked-up format with the current culture's two-letter language and the default
    /// encoding's web name. A fixed fallback text is used for either one when it is null.
    /// </summary>
    public static string GetCultureEncodingInfo()
    {
        System.Text.Encoding defaultEncoding = TextEncodings.DefaultEncoding;
        System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
        System.Text.Encoding encoding = defaultEncoding;
        string format = StringLookup.GetString(122993);
        object[] args = new object[2];
        args[0] = culture != null ? culture.TwoLetterISOLanguageName : StringLookup.GetString(122984);
        args[1] = encoding != null ? encoding.WebName : StringLookup.GetString(122984);
        return StringUtilities.Format(format, args);
    }

    /// <summary>
    /// Combines the cached platform flag with IsLegacyRuntime, which returns false, so this check
    /// returns false.
    /// </summary>
    internal static bool IsLegacyWindows8Runtime()
    {
        return IsWindows8Cached && IsLegacyRuntime;
    }

    /// <summary>
    /// Builds two parts, a platform label and a runtime label, and formats them together.
    /// </summary>
    public static string GetOperatingSystemDescription()
    {
        OperatingSystem os = Environment.OSVersion;
        bool shortVersion = false;
        bool isNt = false;
        string platform;
        switch (os.Platform)
        {
            case PlatformID.MacOSX:
                platform = StringLookup.GetString(122976);
                break;
            case PlatformID.Unix:
                // Unix with a major version below 8 gets its own label. From 8 up it gets the same
                // label as MacOSX.
                platform = os.Version.Major < 8 ? StringLookup.GetString(122906) : StringLookup.GetString(122976);
                break;
            case PlatformID.Win32NT:
                platform = StringLookup.GetString(122900);
                shortVersion = true;
                isNt = true;
                break;
            case PlatformID.WinCE:
                platform = StringLookup.GetString(122892);
                shortVersion = true;
                break;
            default:
                platform = null;
                break;
        }
        // An unrecognised platform falls back to the raw OS version string, with no bitness or
        // suffix added.
        if (platform == null)
        {
            platform = os.VersionString;
        }
        else
        {
            Version version = os.Version;
            string versionText;
            // NT and WinCE show only Major.Minor.Build, while the other platforms show the full
            // four-part version.
            if (shortVersion)
            {
                string versionFormat = StringLookup.GetString(122881);
                object[] versionArgs = new object[3];
                versionArgs[0] = version.Major;
                versionArgs[1] = version.Minor;
                versionArgs[2] = version.Build;
                versionText = StringUtilities.Format(versionFormat, versionArgs);
            }
            else
            {
                versionText = version.ToString();
            }
            string suffix = "";
            if (isNt && FeatureFlags2.ReportExtendedPlatformInfo)
                suffix = StringLookup.GetString(122933);
            string platformFormat = StringLookup.GetString(122920);
            object[] platformArgs = new object[4];
            platformArgs[0] = platform;
            platformArgs[1] = versionText;
            // Pointer size in bits gives the process bitness: 8-byte pointers give 64 and 4-byte
            // pointers give 32.
            platformArgs[2] = IntPtr.Size * 8;
            platformArgs[3] = suffix;
            platform = StringUtilities.Format(platformFormat, platformArgs);
        }
        string runtime;
        // When the reflected runtime type exists, its display name is used with one substring
        // replaced and a prefix added, or a fixed text if no name could be read. Otherwise the CLR
        // version from Environment is used.
        if (HasRuntimeType)
        {
            runtime = InvokeStaticStringMethod();
            if (runtime == null)
            {
                runtime = StringLookup.GetString(123093);
            }
            else
            {
                string described = StringLookup.GetString(123078) + runtime.Replace(StringLookup.GetString(123072), StringLookup.GetString(123109));
                runtime = described;
            }
        }
        else
        {
            runtime = Environment.Version.ToString();
        }
        string resultFormat = StringLookup.GetString(123104);
        object[] resultArgs = new object[2];
        resultArgs[0] = platform;
        resultArgs[1] = runtime;
        return StringUtilities.Format(resultFormat, resultArgs);
    }

    /// <summary>
    /// The message is built before the platform check. It throws NotSupportedException on WinCE, or
    /// on Unix when the core library version equals one looked-up value.
    /// </summary>
    public static void ThrowIfUnsupportedPlatform()
    {
        string format = StringLookup.GetString(123016);
        object[] args = new object[1];
        args[0] = LibraryName;
        string message = StringUtilities.Format(format, args);
        PlatformID platform = Environment.OSVersion.Platform;
        bool unsupportedRuntime = platform == PlatformID.Unix && RuntimeVersion.ToString() == StringLookup.GetString(123244);
        if (platform == PlatformID.WinCE || unsupportedRuntime)
            throw new NotSupportedException(message);
    }

    private static string LibraryName
    {
        get { return StringLookup.GetString(123236); }
    }

    public static string NewLineText
    {
        get { return Environment.NewLine; }
    }

    public static char PrimarySeparator
    {
        get { return System.IO.Path.DirectorySeparatorChar; }
    }

    public static char AltSeparator
    {
        get { return System.IO.Path.AltDirectorySeparatorChar; }
    }

    public static char VolumeSeparator
    {
        get { return System.IO.Path.VolumeSeparatorChar; }
    }

    public static int CurrentThreadId
    {
        get { return Thread.CurrentThread.ManagedThreadId; }
    }

    public static char[] GetInvalidPathChars()
    {
        return (char[])invalidPathChars.Clone();
    }

    public static char[] GetInvalidFileNameChars()
    {
        return (char[])invalidFileNameChars.Clone();
    }

    /// <summary>
    /// Throws for null. Otherwise true when none of the cached invalid file-name characters occurs,
    /// so an empty string counts as valid.
    /// </summary>
    public static bool IsValidFileName(string fileName)
    {
        if (fileName == null)
            throw new ArgumentNullException(StringLookup.GetString(26928));
        return fileName.IndexOfAny(invalidFileNameChars) < 0;
    }

    public static string JoinPathSegments(string path, string basePath, char[] separators)
    {
        return JoinPathSegmentsWithOptions(path, basePath, separators, false, false);
    }

    /// <summary>
    /// An empty path returns basePath exactly as given, without normalisation. A path that starts
    /// with any separator ignores basePath. Otherwise the two are joined with the first separator
    /// and normalised. For example, base "x", path "y" and separators {'/'} give "x/y".
    /// </summary>
    public static string JoinPathSegmentsWithOptions(string path, string basePath, char[] separators, bool collapseDots, bool keepTrailingSeparator)
    {
        if (path == null)
            throw new ArgumentNullException(StringLookup.GetString(8526));
        if (basePath == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(123136));
        }
        if (basePath.Length == 0)
            throw new System.ArgumentException(StringLookup.GetString(48327), StringLookup.GetString(123136));
        if (separators == null)
            throw new ArgumentNullException(StringLookup.GetString(123188));
        if (separators.Length == 0)
            throw new System.ArgumentException(StringLookup.GetString(123177), StringLookup.GetString(123188));
        if (path.Length == 0)
            return basePath;
        if (Array.IndexOf(separators, path[0]) >= 0)
            return NormalizePathSegments(path, separators, collapseDots, keepTrailingSeparator);

        return NormalizePathSegments(basePath + separators[0] + path, separators, collapseDots, keepTrailingSeparator);
    }

    /// <summary>
    /// Splits on the given separators, drops empty segments, and rejoins with the first separator.
    /// A leading separator is kept, and a trailing one is kept only when keepTrailingSeparator is
    /// set. For example, "/a//b/" with {'/'} and keepTrailingSeparator gives "/a/b/".
    /// </summary>
    public static string NormalizePathSegments(string path, char[] separators, bool collapseDots, bool keepTrailingSeparator)
    {
        if (path == null)
            throw new ArgumentNullException(StringLookup.GetString(8526));
        if (path.Length == 0)
            throw new ArgumentException(StringLookup.GetString(48327), StringLookup.GetString(8526));
        if (separators == null)
            throw new ArgumentNullException(StringLookup.GetString(123188));
        if (separators.Length == 0)
            throw new ArgumentException(StringLookup.GetString(123177), StringLookup.GetString(123188));
        string separator = separators[0].ToString();
        bool isRooted = Array.IndexOf(separators, path[0]) >= 0;
        int originalLength = path.Length;
        // The length is compared before and after trimming to learn whether the input ended with a
        // separator. Input made only of separators returns one separator.
        path = path.TrimEnd(separators);
        if (path.Length == 0)
            return separator;
        bool addTrailing = keepTrailingSeparator && path.Length < originalLength;
        int parentCount = 0;
        var segments = new List<string>();
        string[] parts = path.Split(separators);
        int index;
        int insertIndex;
        for (index = 0; index < parts.Length; index++)
        {
            string part = parts[index];
            if (part == "")
                continue;
            // With collapseDots set, this segment is dropped. Otherwise it is kept as text.
            if (part == StringLookup.GetString(18389))
            {
                if (!collapseDots)
                    segments.Add(part);
            }
            else if (part == StringLookup.GetString(48700))
            {
                if (!collapseDots)
                {
                    segments.Add(part);
                }
                else if (segments.Count > 0)
                    segments.RemoveAt(segments.Count - 1);
                else
                    parentCount++;
            }
            else
            {
                segments.Add(part);
            }
        }

        // For a relative path, the uncancelled segments are put back at the front. For a rooted
        // path they are discarded, because nothing lies above the root.
        if (!isRooted)
        {
            for (insertIndex = 0; insertIndex < parentCount; insertIndex++)
                segments.Insert(insertIndex, StringLookup.GetString(48700));
        }

        // When nothing remains, a rooted path yields just the separator and a relative path yields
        // the looked-up single-segment text.
        if (segments.Count == 0)
        {
            if (isRooted)
                return separator;
            path = StringLookup.GetString(18389);
        }
        else if (segments.Count == 1)
        {
            path = segments[0];
        }
        else
        {
            path = String.Join(separator, segments.ToArray());
        }

        if (isRooted)
            path = separator + path;
        if (addTrailing)
            return path + separator;
        return path;
    }

    /// <summary>
    /// Returns null if either value is missing, and otherwise the sign-style result of
    /// DateTime.CompareTo.
    /// </summary>
    public static int? CompareDateTimesWithPrecision(DateTime? first, DateTime? second, DateTimePrecision precision)
    {
        bool hasFirst = first.HasValue;
        bool hasSecond = second.HasValue;
        if (!hasFirst || !hasSecond)
            return null;
        DateTime left = first.Value;
        DateTime right = second.Value;
        // Values are converted to UTC only when both kinds are specified and differ. Unspecified
        // values are compared as they are.
        if (left.Kind != DateTimeKind.Unspecified && right.Kind != DateTimeKind.Unspecified && left.Kind != right.Kind)
        {
            left = left.ToUniversalTime();
            right = right.ToUniversalTime();
        }

        DateTimePrecision mode = precision;
        switch (mode)
        {
            // Rebuilding from components drops everything below one second, so 12:00:05.7 and
            // 12:00:05.2 compare equal.
            case DateTimePrecision.Seconds:
                left = new DateTime(left.Year, left.Month, left.Day, left.Hour, left.Minute, left.Second);
                right = new DateTime(right.Year, right.Month, right.Day, right.Hour, right.Minute, right.Second);
                break;
            case DateTimePrecision.FAT:
                // Clearing the lowest bit of the seconds rounds down to an even second, giving
                // 2-second steps. For example, 12:00:05 becomes 12:00:04 and matches 12:00:04.
                left = new DateTime(left.Year, left.Month, left.Day, left.Hour, left.Minute, left.Second & ~1);
                right = new DateTime(right.Year, right.Month, right.Day, right.Hour, right.Minute, right.Second & ~1);
                break;
            case DateTimePrecision.Days:
                left = left.Date;
                right = right.Date;
                break;
            case DateTimePrecision.None:
                break;
            default:
                throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(123346), precision, StringLookup.GetString(48697));
        }

        return left.CompareTo(right);
    }

    public static bool IsStandardPlatform
    {
        get { return !IsCompactPlatform; }
    }

    /// <summary>
    /// True only on Win32NT with version 6.2 or later, or any major version above 6. For example,
    /// 6.1 gives false and 10.0 gives true.
    /// </summary>
    public static bool IsWindows8Plus
    {
        get
        {
            OperatingSystem current = Environment.OSVersion;
            OperatingSystem os = current;
            System.PlatformID platform = os.Platform;
            switch (platform)
            {
                case PlatformID.Win32NT:
                    if (os.Version.Major > 6)
                    {
                        return true;
                    }
                    else
                    {
                        if (os.Version.Major == 6)
                        {
                            return os.Version.Minor >= 2;
                        }
                        else
                        {
                            return false;
                        }
                    }

            }

            return false;
        }
    }

    /// <summary>
    /// True only for Win32NT version 6.0 exactly.
    /// </summary>
    public static bool IsWindowsVista
    {
        get
        {
            OperatingSystem current = Environment.OSVersion;
            OperatingSystem os = current;
            if (os.Platform == PlatformID.Win32NT)
            {
                if (os.Version.Major == 6)
                {
                    return os.Version.Minor == 0;
                }
            }

            return false;
        }
    }

    public static bool IsSandboxed
    {
        get { return false; }
    }

    public static bool IsLegacyRuntime
    {
        get { return false; }
    }

    /// <summary>
    /// True for Unix and MacOSX. IsStandardPlatform is its negation.
    /// </summary>
    public static bool IsCompactPlatform
    {
        get
        {
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.Unix:
                case PlatformID.MacOSX:
                    return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Looks the type up once by a looked-up name without throwing on failure. The result,
    /// including null, is cached and the resolved flag is set, so later calls skip the lookup.
    /// </summary>
    private static Type ResolveRuntimeType()
    {
        if (!runtimeTypeResolved)
        {
            try
            {
                runtimeType = Type.GetType(StringLookup.GetString(123334), false);
            }
            catch
            {
                runtimeType = null;
            }

            runtimeTypeResolved = true;
        }

        return runtimeType;
    }

    public static bool HasRuntimeType
    {
        get { return ResolveRuntimeType() != null; }
    }

    public static bool IsWindows8Cached
    {
        get { return windows8Flag.Value; }
    }

    public static bool IsBrowserHost
    {
        get { return false; }
    }

    public static bool IsEmbeddedHost
    {
        get { return false; }
    }

    public static bool IsHeadless
    {
        get { return false; }
    }

    /// <summary>
    /// Returns true for MacOSX, and for Unix only when the runtime type resolved and the OS major
    /// version is at least 8. Win32NT and all other platforms return false.
    /// </summary>
    private static bool ComputeWindows8Flag()
    {
        OperatingSystem current = Environment.OSVersion;
        OperatingSystem os = current;
        switch (os.Platform)
        {
            case PlatformID.MacOSX:
                return true;
            case PlatformID.Unix:
                if (HasRuntimeType)
                {
                    return os.Version.Major >= 8;
                }
                else
                {
                    return false;
                }

            case PlatformID.Win32NT:
            default:
                return false;
        }
    }

    public static bool IsTrimmed
    {
        get { return false; }
    }

    /// <summary>
    /// True on any platform other than Unix and MacOSX, or when the runtime type resolved.
    /// </summary>
    public static bool IsDesktopLike
    {
        get { return IsStandardPlatform || HasRuntimeType; }
    }

    /// <summary>
    /// True for Win32NT with major version 6 or higher. Every other platform returns false.
    /// </summary>
    public static bool IsWindowsVistaOrLater
    {
        get
        {
            OperatingSystem current = Environment.OSVersion;
            OperatingSystem os = current;
            System.PlatformID platform = os.Platform;
            switch (platform)
            {
                case PlatformID.Win32NT:
                    Version version = os.Version;
                    int major = version.Major;
                    return major >= 6;
            }

            return false;
        }
    }

    /// <summary>
    /// Calls a static method, public or not, on the resolved runtime type through reflection.
    /// Exceptions are swallowed and give null. A null result is stored but not treated as cached,
    /// so the call is tried again next time.
    /// </summary>
    public static string InvokeStaticStringMethod()
    {
        string result = runtimeDisplayName;
        if (result == null)
        {
            Type type = ResolveRuntimeType();
            if (type != null)
            {
                try
                {
                    System.Reflection.MethodInfo method = type.GetMethod(StringLookup.GetString(123385), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                    if (method != null)
                        result = method.Invoke(null, null) as string;
                }
                catch
                {
                }

                runtimeDisplayName = result;
            }
        }

        return result;
    }

    public static Version RuntimeVersion
    {
        get
        {
            if (runtimeVersion == null)
            {
                runtimeVersion = ZeroVersion;
                try
                {
                    // typeof(int).GetType() is the runtime's own Type-object class, so this reads
                    // the version of the core library that defines it.
                    runtimeVersion = typeof(int).GetType().Assembly.GetName().Version;
                }
                catch
                {
                }
            }

            return runtimeVersion;
        }
    }

    public static string RuntimeLocation
    {
        get
        {
            if (runtimeLocation == null)
            {
                // The empty string is stored before the attempt, so a failure leaves "" and is not
                // retried.
                runtimeLocation = "";
                try
                {
                    runtimeLocation = typeof(int).GetType().Assembly.Location;
                }
                catch
                {
                }
            }

            return runtimeLocation;
        }
    }

    public static bool TryParseInt(string text, out int value)
    {
        return int.TryParse(text, out value);
    }

    /// <summary>
    /// Returns true for null or empty input and false if a NUL character is present. It also
    /// returns false when '/' or '\\' occurs more than once, because a split with more than two
    /// parts means at least two separators. For example, "a/b" passes and "a/b/c" fails.
    /// </summary>
    public static bool IsValidPathSyntax(string path)
    {
        if (!string.IsNullOrEmpty(path))
        {
            int nullIndex = path.IndexOf('\0');
            int notFound = 0;
            if (nullIndex < notFound)
            {
                string slashPath = path;
                char[] slash = new char[] { '/' };
                if (slashPath.Split(slash).Length > 2)
                    return false;
                string backslashPath = path;
                char[] backslash = new char[] { '\\' };
                if (backslashPath.Split(backslash).Length > 2)
                    return false;
                return true;
            }

            return false;
        }

        return true;
    }

    /// <summary>
    /// Takes the smaller of processor count and minimum pool worker threads, then uses about a
    /// third of it, clamped to 1 through 8. For example, 8 gives (8+2)/3 = 3, 32 gives 34/3 = 11
    /// capped to 8, and 0 gives 0 raised to 1.
    /// </summary>
    public static int GetRecommendedThreadCount()
    {
        int workerThreads;
        int completionPortThreads;
        ThreadPool.GetMinThreads(out workerThreads, out completionPortThreads);
        var available = Math.Min(Environment.ProcessorCount, workerThreads);
        return Math.Max(1, Math.Min(8, (available + 2) / 3));
    }

    // a heavy-weight alternative to System.Threading.Timer that prevents premature GC of the callback.
    public static void RunOnTimer(Action callback, int delay)
    {
        ScheduleTimerAction(callback, null, delay);
    }

    // a heavy-weight alternative to System.Threading.Timer that prevents premature GC of the callback.
    public static void ScheduleTimerAction(Action callback, Action<Exception> errorCallback, int delay)
    {
        // A period of -1 makes the timer fire once, after delay milliseconds.
        var holder = new ActionHolder();
        holder.Callback = callback;
        holder.ErrorCallback = errorCallback;
        var timers = ActiveTimers;
        var lockTaken = false;
        try
        {
            // The timer is created and added to the list while the lock is held. OnTimerFired
            // takes the same lock before removing its node, so even a zero delay cannot remove the
            // node before ListNode has been assigned.
            System.Threading.Monitor.Enter(timers, ref lockTaken);
            var state = new TimerState();
            state.CallbackHolder = holder;
            state.ScheduledTimer = null;
            state.ListNode = null;
            state.ScheduledTimer = new Timer(state.OnTimerFired, null, delay, -1);
            state.ListNode = ActiveTimers.AddLast(state.ScheduledTimer);
        }
        finally
        {
            if (lockTaken) System.Threading.Monitor.Exit(timers);
        }
    }

    /// <summary>
    /// Replaces best whenever it compares greater than the next value, so it returns the smallest
    /// element. For example, (3, 1, 2) gives 1, and ties keep the earlier value. An empty array
    /// throws, and so does a null first element.
    /// </summary>
    public static T0 MaxOf<T0>(params T0[] values) where T0 : IComparable
    {
        T0 best = values[0];
        for (int index = 1; index < values.Length; index++)
        {
            int comparison = best.CompareTo(values[index]);
            int equal = 0;
            if (comparison > equal)
                best = values[index];
        }

        return best;
    }

    /// <summary>
    /// An Unspecified value is relabelled as UTC with its ticks unchanged, not shifted. Only Local
    /// values are converted.
    /// </summary>
    public static DateTime NormalizeToUtc(DateTime value)
    {
        DateTimeKind kind = value.Kind;
        if (kind == DateTimeKind.Utc)
            return value;
        if (value.Kind == DateTimeKind.Unspecified)
            return new DateTime(value.Ticks, DateTimeKind.Utc);
        return value.ToUniversalTime();
    }

    public static void Swap<T0>(ref T0 first, ref T0 second)
    {
        T0 temp = first;
        first = second;
        second = temp;
    }

    /// <summary>
    /// Calls IDisposable.Dispose() if passed argument implements it. Otherwise does nothing.
    /// </summary>
    public static bool TryDispose(object value)
    {
        IDisposable disposable = value as IDisposable;
        if (disposable != null)
        {
            disposable.Dispose();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Holds the user callback and the optional error handler passed to ScheduleTimerAction.
    /// </summary>
    private sealed class ActionHolder
    {
        public Action Callback;
        public Action<Exception> ErrorCallback;
    }

    // a heavy-weight alternative to System.Threading.Timer that prevents premature GC of the callback.
    private sealed class TimerState
    {
        public ActionHolder CallbackHolder;
        public Timer ScheduledTimer;
        public LinkedListNode<Timer> ListNode;

        /// <summary>
        /// Removes its own node from the shared list under the lock. It then disposes the timer and
        /// runs the callback, routing any exception to ErrorCallback, and the exception is
        /// swallowed when no handler was given.
        /// </summary>
        public void OnTimerFired(object state)
        {
            var lockTaken = false;
            System.Collections.Generic.LinkedList<System.Threading.Timer> timers = null;
            try
            {
                System.Threading.Monitor.Enter((object)(timers = CoreUtilities.ActiveTimers), ref lockTaken);
                CoreUtilities.ActiveTimers.Remove(ListNode);
            }
            finally
            {
                if (lockTaken) System.Threading.Monitor.Exit((object)timers);
            }

            try
            {
                if (ScheduledTimer != null)
                {
                    ScheduledTimer.Dispose();
                    ScheduledTimer = null;
                }

                CallbackHolder.Callback();
            }
            catch (Exception error)
            {
                if (CallbackHolder.ErrorCallback != null)
                    CallbackHolder.ErrorCallback(error);
            }
            finally
            {
                // This runs only when the first Dispose threw before the field was cleared, and it
                // tries the disposal again.
                if (ScheduledTimer != null)
                {
                    ScheduledTimer.Dispose();
                    ScheduledTimer = null;
                }
            }
        }
    }
}

/// <summary>
/// Attribute with no members, usable only as a tag.
/// </summary>
internal class MarkerAttribute : System.Attribute
{
}

/// <summary>
/// String constants naming transport and feature areas.
/// </summary>
internal class TransportNames
{
    public const string InfoName = "Info";
    public const string CommandName = "Command";
    public const string ResponseName = "Response";
    public const string SocksServerName = "SocksServer";
    public const string BatchName = "Batch";
    public const string ProxyName = "Proxy";
    public const string DeflateName = "DEFLATE";
    public const string CertName = "CERT";
    public const string HttpName = "HTTP";
    public const string CrlName = "CRL";
    public const string EwsName = "EWS";
    public const string TlsName = "TLS";
    public const string SshName = "SSH";
    public const string ZipName = "ZIP";
    public const string WebSocketName = "WebSocket";
    public const string FileTransferName = "FileTransfer";
    public const string ScriptingName = "Scripting";
}

/// <summary>
/// Method-only attribute carrying three boolean options, all false unless set in the attribute
/// usage.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
internal class OptionsAttribute : System.Attribute
{
    public bool Option1Enabled;
    public bool Option2Enabled;
    public bool Option3Enabled;

    public OptionsAttribute()
    {
        Option1Enabled = false;
        Option2Enabled = false;
        Option3Enabled = false;
    }
}

internal class ConfigurationException : Exception
{
    public ConfigurationException(string message) : base(message)
    {
    }

    /// <summary>
    /// Wraps the message between a looked-up prefix and suffix. CreateWrappedInternal does the same
    /// with a different pair.
    /// </summary>
    public static ConfigurationException CreateWrapped(string message)
    {
        return new ConfigurationException(StringLookup.GetString(123370) + message + StringLookup.GetString(123283));
    }

    internal static ConfigurationException CreateWrappedInternal(string message)
    {
        return new ConfigurationException(StringLookup.GetString(123488) + message + StringLookup.GetString(123406));
    }
}
