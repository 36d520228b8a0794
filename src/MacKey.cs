/*
 * Pairs MAC key bytes with the length descriptor they must match, and marks the value valid only
 * when it is built through the constructor. A default instance keeps mIsValid false, so converting
 * it to Segment<byte> throws through ThrowIfInvalid, while a constructed one returns its bytes.
 * Equality and hashing combine the bytes with the descriptor.
 */
using System;

/// <summary>
/// MAC key bytes with their expected length.
/// </summary>
internal struct MacKey : IEquatable<MacKey>
{
    [FieldOnly]
    private Segment<byte> mData;
    [FieldOnly]
    private readonly OptionalLength mDescriptor;
    [FieldOnly]
    private bool mIsValid;

    /// <summary>
    /// Creates the key.
    /// </summary>
    /// <param name="data">Key bytes.</param>
    /// <param name="descriptor">Expected key length.</param>
    /// <exception cref="ArgumentException">The length of <paramref name="data"/> differs.</exception>
    public MacKey(Segment<byte> data, OptionalLength descriptor)
    {
        // The byte count must equal the descriptor's ByteLength exactly, so 20 bytes against a
        // ByteLength of 32 throws.
        if (data.Count != descriptor.ByteLength)
        {
            throw new ArgumentException(StringLookup.GetString(23397));
        }
        mData = data;
        mDescriptor = descriptor;
        // This is the only place mIsValid is set, so default(MacKey) stays invalid.
        mIsValid = true;
    }

    public bool IsValid
    {
        get { return mIsValid; }
    }

    public Segment<byte> Data
    {
        get { return mData; }
    }

    public OptionalLength Descriptor
    {
        get { return mDescriptor; }
    }

    public void ThrowIfInvalid()
    {
        if (!IsValid)
        {
            ExceptionHelpers.ThrowInvalidType<MacKey>();
        }
    }

    public static implicit operator Segment<byte>(MacKey key)
    {
        key.ThrowIfInvalid();
        return key.Data;
    }

    public bool Equals(MacKey other)
    {
        return mData.Equals(other.mData) && mDescriptor.Equals(other.mDescriptor);
    }

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj))
        {
            return false;
        }
        if (obj is MacKey)
        {
            return Equals((MacKey)obj);
        }
        return false;
    }

    public override int GetHashCode()
    {
        // Multiplying by 397 before the XOR keeps equal part hashes from cancelling to zero, as a
        // plain XOR would.
        return mData.GetHashCode() * 397 ^ mDescriptor.GetHashCode();
    }
}
