/*
 * Keeps the creation, access and modification times of an item, each normalised to UTC on
 * construction. The With methods return new instances with one time replaced, and equality and
 * hashing use all three values. Default, which has every time at DateTime.MinValue, stands for "no
 * real times", and IsNullOrDefault tests for it or for null.
 */
using System;

/// <summary>
/// Represents the creation, access and modification times of an item, kept in UTC.
/// </summary>
internal class FileTimes : IEquatable<FileTimes>
{
    /// <summary>
    /// Multiplier used when folding the three hash codes together in GetHashCode.
    /// </summary>
    private const int HashMultiplier = 397;

    static FileTimes()
    {
        // DateTime.MinValue has Kind Unspecified, so ToUtc rebuilds it as the same instant marked
        // UTC.
        Default = new FileTimes(DateTime.MinValue, DateTime.MinValue, DateTime.MinValue);
    }

    /// <summary>
    /// Each omitted time becomes the current UTC time. This means new FileTimes() holds the present
    /// moment, not Default.
    /// </summary>
    public FileTimes(DateTime? created = null, DateTime? accessed = null, DateTime? modified = null)
    {
        Created = ToUtc(created.HasValue ? created.Value : DateTime.UtcNow);
        Accessed = ToUtc(accessed.HasValue ? accessed.Value : DateTime.UtcNow);
        Modified = ToUtc(modified.HasValue ? modified.Value : DateTime.UtcNow);
    }

    private DateTime ToUtc(DateTime time)
    {
        // An Unspecified time is taken to be UTC already: its clock fields are copied with no
        // offset applied. Anything below whole seconds is lost, so 10:15:30.750 becomes 10:15:30
        // UTC.
        if (time.Kind == DateTimeKind.Unspecified)
            return new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, time.Second, DateTimeKind.Utc);

        // A Local time is shifted by the machine's offset from UTC.
        if (time.Kind == DateTimeKind.Local)
            return time.ToUniversalTime();

        return time;
    }

    public static FileTimes Default { get; private set; }

    public DateTime Created { get; private set; }

    public DateTime Accessed { get; private set; }

    public DateTime Modified { get; private set; }

    public bool Equals(FileTimes other)
    {
        if (object.ReferenceEquals(null, other))
            return false;

        if (object.ReferenceEquals(this, other))
            return true;

        // DateTime.Equals compares ticks and ignores Kind. Since the constructor stores every time
        // as UTC, this compares instants.
        return Created.Equals(other.Created)
            && Accessed.Equals(other.Accessed)
            && Modified.Equals(other.Modified);
    }

    public FileTimes WithCreated(DateTime created)
    {
        return new FileTimes(created, Accessed, Modified);
    }

    public FileTimes WithAccessed(DateTime accessed)
    {
        return new FileTimes(Created, accessed, Modified);
    }

    public FileTimes WithModified(DateTime modified)
    {
        return new FileTimes(Created, Accessed, modified);
    }

    public static bool IsNullOrDefault(FileTimes times)
    {
        if (times == null)
            return true;

        // Compares by value, so any instance with all three times at MinValue counts as default,
        // not only the shared Default object.
        return object.Equals(times, Default);
    }

    public static bool operator ==(FileTimes left, FileTimes right)
    {
        return object.Equals(left, right);
    }

    public static bool operator !=(FileTimes left, FileTimes right)
    {
        return !object.Equals(left, right);
    }

    public override bool Equals(object obj)
    {
        if (object.ReferenceEquals(null, obj))
            return false;

        if (object.ReferenceEquals(this, obj))
            return true;

        if (obj.GetType() == this.GetType())
            return Equals((FileTimes)obj);

        return false;
    }

    public override int GetHashCode()
    {
        // Each step computes (hash * 397) ^ next. Multiplication binds tighter than XOR, and
        // overflow wraps unless checked arithmetic is enabled.
        int hash = Created.GetHashCode();
        hash = hash * HashMultiplier ^ Accessed.GetHashCode();
        hash = hash * HashMultiplier ^ Modified.GetHashCode();
        return hash;
    }

    public override string ToString()
    {
        return StringUtilities.Format(StringLookup.GetString(40015), new object[] { Created, Accessed, Modified });
    }
}
