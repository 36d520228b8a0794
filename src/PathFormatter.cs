/*
 * Gathers small server helpers: an event-args wrapper for one value, a lock-guarded pool of
 * reusable binary buffers, path resolution that rewrites drive-letter paths, directory-listing
 * line formatting, Unix-time conversion, a default provider profile and an enumerable view over a
 * host's sessions. Buffers leave the pool through Rent and come back when the caller disposes
 * them. Path resolution first tries the drive-letter rewrite and falls back to an
 * invalid-character check. Listing output writes optional detail columns before a sanitised item
 * name.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Rebex.IO;

/// <summary>
/// Carries one value of any type as event arguments; the value is fixed at construction.
/// </summary>
internal class ValueEventArgs<T> : System.EventArgs
{
    private readonly T _value;
    public T Value
    {
        get
        {
            return _value;
        }
    }

    public ValueEventArgs(T value)
    {
        _value = value;
    }
}

/// <summary>
/// Keeps up to m_maxCapacity idle buffers of m_size bytes on a stack shared by all callers;
/// disposing a rented buffer hands it back instead of freeing it.
/// </summary>
internal class BufferPool
{
    private readonly int m_size;
    private readonly int m_maxCapacity;
    private readonly Stack<BinaryBuffer> m_data;

    public BufferPool(int size, int maxCapacity)
    {
        m_size = size;
        m_maxCapacity = maxCapacity;
        m_data = new Stack<BinaryBuffer>();
    }

    /// <summary>
    /// Reuses the most recently returned buffer when one is idle, otherwise allocates a new one
    /// tied to this pool; the lock keeps concurrent Rent and recycle calls from interleaving on the
    /// stack.
    /// </summary>
    public BinaryBuffer Rent()
    {
        lock (m_data)
        {
            if (m_data.Count > 0)
            {
                return m_data.Pop();
            }
            else
            {
                return new PooledBuffer(m_size, this);
            }
        }
    }

    /// <summary>
    /// When the stack already holds m_maxCapacity buffers the returned one is dropped; otherwise it
    /// is pushed and its position and length reset to 0, so the next renter gets an empty buffer.
    /// With maxCapacity 0 nothing is retained.
    /// </summary>
    private void InternalRecycle(PooledBuffer buffer)
    {
        lock (m_data)
        {
            if (m_data.Count < m_maxCapacity)
            {
                m_data.Push(buffer);
                buffer.Position2 = 0;
                buffer.Length = 0;
            }
        }
    }

    private class PooledBuffer : BinaryBuffer
    {
        private readonly BufferPool owner;
        /// <summary>
        /// A buffer must not be used after Dispose, because a later Rent may hand the same instance
        /// to another caller.
        /// </summary>
        public override void Dispose()
        {
            owner.InternalRecycle(this);
        }

        public PooledBuffer(int size, BufferPool owner) : base(new byte[size])
        {
            this.owner = owner;
        }
    }
}

internal static class PathFormatter
{
    /// <summary>
    /// Validates incoming path and returns the fixed path.
    /// </summary>
    /// <param name="path">Incoming path to fix</param>
    /// <param name="syntax"></param>
    /// <param name="allowDrives"></param>
    /// <returns></returns>
    public static string ResolvePath(string path, PathSyntax syntax, bool allowDrives)
    {
        // A recognised drive-letter form is returned directly and skips the invalid-character
        // check below.
        if (allowDrives)
        {
            // try to read it as an absolute path with a drive letter (like /C:/ or C:/)
            string absolutePath = FixAbsolutePath(path, syntax);
            // For a leading '/' that is not itself a drive path, the looked-up marker is searched
            // for; when found past index 0, FixAbsolutePath is retried on the text starting one
            // character before the match. A match at index 0 is ignored.
            if (absolutePath == null && path.Length > 0 && path[0] == '/')
            {
                int offset = path.IndexOf(StringLookup.GetString(115387));
                if (offset > 0)
                {
                    absolutePath = FixAbsolutePath(path.Substring(offset - 1), syntax);
                }
            }
            if (absolutePath != null)
            {
                return absolutePath;
            }
        }
        // Reached for non-drive paths or when drives are disallowed; any character the syntax
        // rejects is reported as PathNotFound.
        if (syntax.ContainsInvalidChars(path))
        {
            throw new ErrorCodeException(ErrorKind.PathNotFound);
        }
        return path;
    }

    /// <summary>
    /// Recognizes a path with a drive letter and converts it to the form starting with a slash and a lower-case drive letter.
    /// </summary>
    /// <param name="path"></param>
    /// <param name="syntax"></param>
    /// <returns></returns>
    private static string FixAbsolutePath(string path, PathSyntax syntax)
    {
        // Returns null (not a drive path) for short input or a missing colon, but throws
        // PathNotFound once the colon is found and the letter or following separator is wrong.
        // Examples: "C:" and "/C:" both yield prefix + 'c' + prefix; "C:x" throws because 'x' is
        // not a separator.
        if (path.Length < 2) return null;
        int offset;
        if (IsSeparator(path[0]))
        {
            if (path.Length < 3 || path[2] != ':') return null;
            offset = 1;
        }
        else
        {
            if (path[1] != ':') return null;
            offset = 0;
        }
        char letter = path[offset];
        // Upper case is folded by offset arithmetic, e.g. 'D' - 'A' + 'a' = 'd'; anything outside
        // A-Z and a-z, such as a digit, throws.
        if (letter >= 'A' && letter <= 'Z')
        {
            letter = (char)((letter - 'A') + 'a');
        }
        else if (letter < 'a' || letter > 'z')
        {
            throw new ErrorCodeException(ErrorKind.PathNotFound);
        }
        offset += 2;
        string manipulatedPath = StringLookup.GetString(24508) + letter;
        if (path.Length <= offset)
        {
            manipulatedPath += StringLookup.GetString(24508);
            return manipulatedPath;
        }
        char delimiter = path[offset];
        if (!IsSeparator(delimiter))
        {
            throw new ErrorCodeException(ErrorKind.PathNotFound);
        }
        offset += 1;
        // The remainder after the separator has one looked-up string replaced by the prefix
        // string, then the syntax joins it to the prefix before it is appended to the drive part.
        path = path.Substring(offset).Replace(StringLookup.GetString(27968), StringLookup.GetString(24508));
        path = syntax.Combine(StringLookup.GetString(24508), path);
        manipulatedPath += path;
        return manipulatedPath;
    }

    private static bool IsSeparator(char c)
    {
        return c == '/' || c == '\\';
    }

    public static string FormatListing(ItemInfo item, DateTime now, bool adjustDaylightSaving, string owner, int detail)
    {
        StringBuilder builder = new StringBuilder();
        AppendListing(builder, item, now, adjustDaylightSaving, owner, detail);
        return builder.ToString();
    }

    /// <summary>
    /// With detail 0 only the sanitised name is written; above 0 a type marker, link count, owner,
    /// size and time come first, and above 1 the time carries an explicit offset.
    /// </summary>
    public static void AppendListing(StringBuilder builder, ItemInfo item, DateTime now, bool adjustDaylightSaving, string owner, int detail)
    {
        if (detail > 0)
        {
            // Directories report two links, every other item type one.
            int linkCount = 1;
            switch (item.ItemType)
            {
                case ItemType.Directory:
                    builder.Append(StringLookup.GetString(115384));
                    linkCount = 2;
                    break;
                case ItemType.File:
                    builder.Append(StringLookup.GetString(115372));
                    break;
                case ItemType.Device:
                    builder.Append(StringLookup.GetString(115360));
                    break;
                default:
                    builder.Append(StringLookup.GetString(115540));
                    break;
            }
            StringBuilderExtensions.AppendFormattedParams(builder, StringLookup.GetString(115528), new object[] { linkCount, owner, StringLookup.GetString(116295) });
            builder.Append(item.Size.ToString().PadLeft(10));
            builder.Append(StringLookup.GetString(28892));
            DateTime modified = item.Modified;
            DateTime local = modified.ToLocalTime();
            // When requested, one hour is taken off local times that fall in daylight saving time.
            if (adjustDaylightSaving && local.IsDaylightSavingTime())
            {
                local = local.AddHours(-1d);
            }
            if (detail > 1)
            {
                // 600,000,000 ticks make one minute, so this is the local-minus-stored difference
                // in whole minutes; e.g. 72,000,000,000 ticks give 120, written as '+', 2 hours, 0
                // minutes.
                long offsetMinutes = (local.Ticks - modified.Ticks) / 600000000L;
                bool positive = offsetMinutes >= 0L;
                offsetMinutes = Math.Abs(offsetMinutes);
                StringBuilderExtensions.AppendFormatted(builder, StringLookup.GetString(115579), local);
                StringBuilderExtensions.AppendFormattedParams(builder, StringLookup.GetString(115480), new object[] { positive ? '+' : '-', offsetMinutes / 60L, offsetMinutes % 60L });
            }
            else if (now.Year != local.Year || (now - local).Duration().TotalDays >= 180d)
            {
                // Times in a different year from now, or 180 or more days away in either
                // direction, use this format; Duration makes future and past times count alike.
                StringBuilderExtensions.AppendFormatted(builder, StringLookup.GetString(115463), local);
            }
            else
            {
                StringBuilderExtensions.AppendFormatted(builder, StringLookup.GetString(115509), local);
            }
        }
        for (int index = 0; index < item.Name.Length; index++)
        {
            char c = item.Name[index];
            // Characters below space and the C1 controls 127–159 become '?', a no-break space
            // (160) becomes a plain space and a soft hyphen (173) is dropped.
            if (c < ' ' || (c >= 127 && c < 160))
            {
                c = '?';
            }
            else if (c == 160)
            {
                c = ' ';
            }
            else if (c == 173)
            {
                continue;
            }
            builder.Append(c);
        }
    }
}

internal static class UnixTime
{
    /// <summary>
    /// Seconds from DateTime's year-1 origin to 1970-01-01, used to shift between the two counts.
    /// </summary>
    private const long EpochSeconds = 62135596800L;
    private const long MaxSeconds = 32503680000L;
    private const long TicksPerSecond = 10000000L;

    public static bool TryParseUnixTime(string value, out DateTime time)
    {
        uint seconds;
        // uint parsing rejects null, negative and oversized text, so only 0 to 4294967295 succeed;
        // the result has no sub-second part.
        if (uint.TryParse(value, out seconds))
        {
            time = FromUnixTime(seconds, 0);
            return true;
        }
        time = new DateTime(EpochSeconds, DateTimeKind.Utc);
        return false;
    }

    /// <summary>
    /// Returns seconds elapsed since January 1, 1970.
    /// </summary>
    /// <param name="time"><see cref="DateTime"/>, representing UTC time.</param>
    /// <returns>Returns zero for times before the epoch.</returns>
    public static long ToUnixTime(DateTime time)
    {
        // Example: 10 seconds past 1970 is 621355968100000000 ticks; dividing by 10,000,000 gives
        // 62135596810 and subtracting EpochSeconds leaves 10. Sub-second ticks are truncated.
        long seconds = time.Ticks;
        if (seconds < 0L) return 0L;
        seconds /= TicksPerSecond;
        seconds -= EpochSeconds;
        if (seconds < 0L) return 0L;
        return seconds;
    }

    /// <summary>
    /// Returns UTC <see cref="DateTime"/> specified by seconds elapsed since January 1, 1970.
    /// </summary>
    public static DateTime FromUnixTime(long seconds, int nanoseconds)
    {
        // Seconds are clamped to 0..MaxSeconds before the tick multiplication; nanoseconds are
        // truncated to 100-ns ticks, e.g. 250 adds 2 ticks.
        seconds = Math.Max(seconds, 0L);
        seconds = Math.Min(seconds, MaxSeconds);
        long ticks = seconds;
        ticks += EpochSeconds;
        ticks *= TicksPerSecond;
        ticks += nanoseconds / 100;
        return new DateTime(ticks, DateTimeKind.Utc);
    }

    /// <summary>
    /// Gets the sub-second part of the time in nanoseconds.
    /// </summary>
    public static int GetNanoseconds(DateTime time)
    {
        // Leftover ticks times 100; e.g. 1,234,567 ticks give 123,456,700 ns. The remainder is
        // below 10,000,000, so the int cast is exact.
        long remainder = time.Ticks % TicksPerSecond;
        return (int)remainder * 100;
    }
}

internal static class ProfileFactory
{
    public static ProviderInfo CreateDefaultProfile()
    {
        return new ProviderInfo(Feature.Sftp, StringLookup.GetString(115491), 7356, StringLookup.GetString(45246), StringLookup.GetString(45238), Stage.None);
    }
}

internal class SessionEnumerable : IEnumerable<ThreadSession>
{
    private readonly ServerHost _target;
    public SessionEnumerable(ServerHost host)
    {
        _target = host;
    }

    /// <summary>
    /// Each enumeration asks the host for its current sessions, so the sequence is not fixed at
    /// construction.
    /// </summary>
    public IEnumerator<ThreadSession> GetEnumerator()
    {
        return _target.GetSessions().GetEnumerator();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }
}
