/*
 * Array pool that sorts arrays into buckets by power-of-two length, each bucket a locked PoolBase
 * stack. Rent maps a length to the smallest bucket at least that large and tries that bucket, then
 * the next one up, then allocates. Return keeps only arrays whose length equals a bucket's exact
 * length. Zero-length requests share one lazily created empty array, and oversized requests bypass
 * the pool.
 */
using System;

/// <summary>
/// Represents a thread-safe memory object cache.
/// </summary>
/// <typeparam name="T0">Cache item type.</typeparam>
internal class ObjectPool<T0> {
    /// <summary>
    /// Holds pooled arrays of a single length.
    /// </summary>
    private class Bucket : PoolBase<T0[]> {
        public readonly int Length;

        public Bucket(int length, int capacity) : base(capacity) {
            Length = length;
        }

        protected override T0[] Create() {
            return new T0[Length];
        }
    }

    // largest pooled array length
    public const int DefaultCapacity = 1048576;

    // arrays kept per bucket
    public const int DefaultBucketSize = 50;

    private const int MinShift = 4;

    // length of the smallest pooled array
    private const int MinArrayLength = 16;

    private static readonly Lazy<T0[]> emptyArray = new Lazy<T0[]>(() => new T0[0]);
    private readonly Bucket[] buckets;

    private static readonly Lazy<ObjectPool<T0>> shared = new Lazy<ObjectPool<T0>>(() => new ObjectPool<T0>());

    //
    // instance contract
    //

    public ObjectPool() : this(DefaultCapacity, DefaultBucketSize) {
    }

    public ObjectPool(int maxArrayLength, int bucketSize) {
        if (bucketSize <= 0) {
            throw new ArgumentOutOfRangeException(StringLookup.GetString(130070), StringLookup.GetString(130059));
        }

        if (maxArrayLength < 0) {
            throw new ArgumentOutOfRangeException(StringLookup.GetString(130085), StringLookup.GetString(130267));
        }

        // Small maxima are raised so at least one bucket exists; with the default 1048576 (2^20),
        // BucketIndexFor gives 16, so 17 buckets cover 16 through 1048576.
        if (maxArrayLength < MinArrayLength) maxArrayLength = MinArrayLength;

        var count = BucketIndexFor(maxArrayLength) + 1;
        buckets = new Bucket[count];
        for (var index = 0; index < count; index++) {
            var length = BucketArrayLength(index);
            buckets[index] = new Bucket(length, bucketSize);
        }
    }

    //
    // statics
    //

    public static ObjectPool<T0> Shared {
        get { return shared.Value; }
    }

    public static int BucketArrayLength(int index) {
        var shift = MinShift + index;
        // A shift of 31 would make 1 << 31 negative, so that index is capped at int.MaxValue;
        // larger shifts throw.
        if (shift == 0x1F) {
            return Int32.MaxValue;
        }

        if (shift > 0x1F) {
            throw new ArgumentOutOfRangeException();
        }

        return (1 << (MinShift + index));
    }

    public static int BucketIndexFor(int length) {
        if (length == 0)
            return 0;

        // Math.Max sends every length up to 16 to bucket 0; e.g. length 100 has BitLength 7, so it
        // lands in index 3, whose arrays hold 128.
        return Math.Max(0, BitLength(length) - MinShift);
    }

    public T0[] Rent(int length) {
        if (length < 0) {
            throw new ArgumentException(StringLookup.GetString(130286), StringLookup.GetString(130239));
        }

        if (length == 0)
            return emptyArray.Value;

        int index;
        index = BucketIndexFor(length);
        // Requests longer than the largest bucket get a fresh exact-size array, which Return later
        // drops.
        if (index >= buckets.Length) return new T0[length];

        {
            T0[] array;
            if (buckets[index].TryTake(out array))
                return array;
        }

        if (index + 1 < buckets.Length) {
            T0[] larger;
            if (buckets[index + 1].TryTake(out larger))
                return larger;
        }

        // When the stack is empty, Take allocates a full bucket-length array, so callers must
        // expect an array longer than requested.
        return buckets[index].Take();
    }

    public Pooled<T0[]> RentDisposable(int length) {
        var array = Rent(length);
        return new Pooled<T0[]>(array, Return);
    }

    public void Return(T0[] array) {
        if (array.Length == 0) return;
        int index;
        index = BucketIndexFor(array.Length);
        if (index >= buckets.Length) return;

        var bucket = buckets[index];
        // Only exact bucket lengths are kept: a 100-element array maps to the 128 bucket and is
        // dropped here.
        if (bucket.Length != array.Length) return;

        bucket.Return(array);
    }

    /// <summary>
    /// Counts the bits needed for length - 1, i.e. ceil(log2(length)), by halving the shift from 16
    /// down to 1; for length 17, value 16 gives 5.
    /// </summary>
    private static int BitLength(int length) {
        var value = length - 1;
        var bits = 0;
        uint rest;
        rest = (uint)value;
        bits = 0;
        if (rest >= 65536) {
            rest >>= 16;
            bits = 16;
        }

        if (rest >= 256) {
            rest >>= 8;
            bits += 8;
        }

        if (rest >= 16) {
            rest >>= 4;
            bits += 4;
        }

        if (rest >= 4) {
            rest >>= 2;
            bits += 2;
        }

        if (rest >= 2) {
            rest >>= 1;
            bits += 1;
        }

        return bits + (int)rest;
    }
}
