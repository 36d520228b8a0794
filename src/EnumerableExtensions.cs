/*
 * Wraps a single value, null included, as a one-item lazy sequence.
 */
using System.Collections.Generic;

[System.Diagnostics.DebuggerStepThroughAttribute]
internal static class EnumerableExtensions
{
    public static IEnumerable<T> ToSingleton<T>(this T value)
    {
        yield return value;
    }
}
