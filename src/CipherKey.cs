/*
 * Pairs key bytes with the length they must have, and marks the value valid only when it is built
 * through the constructor. A default instance keeps mIsValid false, so converting it to
 * Segment<byte> throws through ThrowIfInvalid, while a constructed one hands back its bytes.
 * Equality and hashing use the bytes and the expected length together.
 */
using System;

/// <summary>
/// Cipher key bytes with their expected length.
/// </summary>
internal struct CipherKey : IEquatable<CipherKey>
{
    [FieldOnly]
    private Segment<byte> mData;
    [FieldOnly]
    private readonly PositiveCount mParameters;
    [FieldOnly]
    private bool mIsValid;

    /// <summary>
    /// Creates the key.
    /// </summary>
    /// <param name="data">Key bytes.</param>
    /// <param name="parameters">Expected key length.</param>
    /// <exception cref="ArgumentException">The length of <paramref name="data"/> differs.</exception>
    public CipherKey(Segment<byte> data, PositiveCount parameters)
    {
        // The byte count must equal the expected length exactly, so a 32-byte segment against a
        // length of 16 throws.
        if (data.Count != parameters.Value)
        {
            throw new ArgumentException(StringLookup.GetString(23397));
        }
        mData = data;
        mParameters = parameters;
        // This is the only place mIsValid is set, so default(CipherKey) stays invalid.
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

    public PositiveCount Parameters
    {
        get { return mParameters; }
    }

    public void ThrowIfInvalid()
    {
        if (!IsValid)
        {
            ExceptionHelpers.ThrowInvalidType<CipherKey>();
        }
    }

    public static implicit operator Segment<byte>(CipherKey iv)
    {
        iv.ThrowIfInvalid();
        return iv.Data;
    }

    public bool Equals(CipherKey other)
    {
        // mIsValid takes no part in the comparison.
        return mData.Equals(other.mData) && mParameters.Equals(other.mParameters);
    }

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj))
        {
            return false;
        }
        if (obj is CipherKey)
        {
            return Equals((CipherKey)obj);
        }
        return false;
    }

    public override int GetHashCode()
    {
        return mData.GetHashCode() * 397 ^ mParameters.GetHashCode();
    }
}
