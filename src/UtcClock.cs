using System;

/// <summary>
/// Provides the current UTC time.
/// </summary>
internal class UtcClock
{
    /// <summary>
    /// Gets the current time getter.
    /// </summary>
    public static Func<DateTime> GetUtcNowProvider()
    {
        // Always returns the same cached delegate, which reads DateTime.UtcNow at each call.
        return Instance;
    }

    private static readonly Func<DateTime> Instance = () => DateTime.UtcNow;
}
