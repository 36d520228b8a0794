using System;
using System.Linq;

/// <summary>
/// Extension methods for <see cref="ObjectPool{T0}"/>.
/// </summary>
internal static class PoolExtensions {
    public static Pooled<ArraySegment<T0>> ConcatSegments<T0>(params T0[][] arrays) {
        var result = Concat<T0>(arrays);
        return CreateSegment(result.Item1, 0, result.Item2, ObjectPool<T0>.Shared);
    }

    public static Pooled<Segment<T0>> ConcatChunks<T0>(params T0[][] arrays) {
        var result = Concat<T0>(arrays);
        return CreateChunk(result.Item1, 0, result.Item2, ObjectPool<T0>.Shared);
    }

    /// <summary>
    /// Rents a new chunk from the cache.
    /// </summary>
    /// <param name="count">Chunk size minimum.</param>
    public static Pooled<ArraySegment<T0>> RentSegment<T0>(int count) {
        return RentSegmentFrom(ObjectPool<T0>.Shared, count);
    }

    /// <summary>
    /// Rents a new chunk from a cache.
    /// </summary>
    /// <param name="count">Chunk size minimum.</param>
    public static Pooled<ArraySegment<T0>> RentSegmentFrom<T0>(this ObjectPool<T0> pool, int count) {
        var array = pool.Rent(count);
        // The segment covers exactly count elements, even when the rented array is longer.
        return CreateSegment(array, 0, count, pool);
    }

    public static Pooled<Segment<T0>> RentChunk<T0>(int count) {
        return RentChunkFrom(ObjectPool<T0>.Shared, count);
    }

    public static Pooled<Segment<T0>> RentChunkFrom<T0>(this ObjectPool<T0> pool, int count) {
        var array = pool.Rent(count);
        return CreateChunk(array, 0, count, pool);
    }

    /// <summary>
    /// Wraps an array in an <see cref="ArraySegment{T0}"/> that returns it to the cache when disposed.
    /// </summary>
    public static Pooled<ArraySegment<T0>> CreateSegment<T0>(T0[] array, int offset, int count, ObjectPool<T0> pool) {
        ArraySegment<T0> segment;
        segment =
            new ArraySegment<T0>(array, offset, count);
        // Disposing the wrapper returns the whole underlying array, whatever the segment's offset
        // and count.
        return new Pooled<ArraySegment<T0>>(segment, s => pool.Return(s.Array));
    }

    //
    // EncodedMemoryStream support
    //

    public static Pooled<ArraySegment<byte>> CreateStreamSegment(EncodedMemoryStream stream, PoolBase<EncodedMemoryStream> pool) {
        var segment = new ArraySegment<byte>(stream.GetBuffer(), 0, (int)stream.Length);
        // Disposing hands the stream back to its pool, not the buffer; the segment stays valid
        // only until then.
        return new Pooled<ArraySegment<byte>>(segment, s => pool.Return(stream));
    }

    //
    // Segment support
    //

    /// <summary>
    /// Wraps an array in a <see cref="Segment{T0}"/> that returns it to the cache when disposed.
    /// </summary>
    public static Pooled<Segment<T0>> CreateChunk<T0>(T0[] array, int offset, int count, ObjectPool<T0> pool) {
        Segment<T0> segment;
        segment = new Segment<T0>(array, offset, count);
        return new Pooled<Segment<T0>>(segment, s => pool.Return(s.Array));
    }

    private static Tuple<T0[], int> Concat<T0>(params T0[][] arrays) {
        // The rented buffer may be longer than the total, which is why the total is returned with
        // it.
        var total = arrays.Sum(GetLength);

        var buffer = ObjectPool<T0>.Shared.Rent(total);
        var offset = 0;
        foreach (var array in arrays) {
            Array.Copy(sourceArray: array, destinationArray: buffer, sourceIndex: 0, destinationIndex: offset, length: array.Length);
            offset += array.Length;
        }

        return Tuple.Create(buffer, total);
    }

    private static int GetLength<T0>(T0[] array) {
        return array.Length;
    }
}
