using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Extensions for <see cref="Segment{T}"/> of bytes.<br/>
/// Provides methods for clearing the content of the buffer and returning it to the shared pool.
/// </summary>
internal static class TlsBufferExtensions
{
    /// <summary>
    /// Clears the buffers of the segment and returns them to the pool.
    /// </summary>
    /// <param name="this"></param>
    public static void Wipe(this Segment<byte> @this)
    {
        // With the feature turned off, nothing is cleared or sent back to the pool.
        if (!Flags.Enabled)
        {
            return;
        }

        if (@this.IsEmpty)
        {
            return;
        }

        if (@this.IsContiguous)
        {
            // Zeroing depends on Flags.Ready, but the array goes back to the pool either way; only
            // the first Count bytes are cleared.
            if (Flags.Ready)
            {
                Array.Clear(@this.Array, 0, @this.Count);
            }
            ObjectPool<byte>.Shared.Return(@this.Array);
            return;
        }

        // Composite segments can share arrays, so Distinct stops the same array from going back to
        // the pool twice. These arrays are returned without being zeroed.
        SequenceExtensions.ForEach(@this.Segments.SelectMany(BuffersSequence).Distinct(), ObjectPool<byte>.Shared.Return);
    }

    /// <summary>
    /// Returns the buffers of the segments in the sequence to the pool.
    /// </summary>
    /// <param name="this"></param>
    public static void WipeAll(this IEnumerable<Segment<byte>> @this)
    {
        if (!Flags.Enabled)
        {
            return;
        }

        // Simple and composite segments are collected separately, then merged through one
        // Distinct, so an array shared across segments is returned only once.
        var simpleBuffers    = @this.Where(e => !e.IsEmpty && e.IsContiguous).Select(e => e.Array);
        var compositeBuffers = @this.Where(e => !e.IsContiguous).SelectMany(e => BuffersSequence(e));
        SequenceExtensions.ForEach(simpleBuffers.Concat(compositeBuffers).Distinct(), ObjectPool<byte>.Shared.Return);
    }

    /// <summary>
    /// Gets a sequence of byte arrays out of the input <see cref="Segment{T}"/> instance.<br/>
    /// The sequence contains only unique byte arrays because some segments refer to the same content.<br/>
    /// <see cref="System.Linq.Enumerable.Empty{T}"/> instance is returned for an empty segment.
    /// </summary>
    /// <param name="this">Segment of interest.</param>
    /// <returns>A sequence of byte arrays.</returns>
    public static IEnumerable<byte[]> SegmentsOf(this Segment<byte> @this)
    {
        if (@this.IsEmpty)
        {
            return Enumerable.Empty<byte[]>();
        }

        if (@this.IsContiguous)
        {
            return new[] { @this.Array };
        }

        return @this.Segments.SelectMany(innerDisposable => BuffersSequence(innerDisposable)).Distinct();
    }

    /// <summary>
    /// The delegate refers to itself through a captured variable so that nested composite segments
    /// are walked to any depth.
    /// </summary>
    private static Func<Segment<byte>, IEnumerable<byte[]>> CreateDisposablesSequence()
    {
        Func<Segment<byte>, IEnumerable<byte[]>> recursion = null;
        recursion = a => (a.IsContiguous ? EnumerableExtensions.ToSingleton(a.Array) : a.Segments.SelectMany(recursion));
        return recursion;
    }

    private static readonly Func<Segment<byte>, IEnumerable<byte[]>> BuffersSequence = CreateDisposablesSequence();
}
