using System;

/// <summary>
/// Provides random bytes.
/// </summary>
internal class RandomGenerator : KeyProvider2, IDisposable
{
    private bool mDisposed;

    /// <summary>
    /// Generates the given number of random bytes.
    /// </summary>
    /// <param name="sizeInBytes">Number of bytes.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="sizeInBytes" /> is zero or less.</exception>
    public Segment<byte> GenerateRandomBytes(int sizeInBytes)
    {
        ThrowIfDisposed();
        // Zero is refused along with negatives, so the result is never empty.
        if (sizeInBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(StringLookup.GetString(60972));
        }
        return (Segment<byte>)FeatureFlags2.GetRandomBytes(sizeInBytes);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (mDisposed)
        {
            return;
        }
        DisposeManaged(true);
        mDisposed = true;
    }

    /// <summary>
    /// Empty: this class holds nothing to release.
    /// </summary>
    protected void DisposeManaged(bool disposing)
    {
    }

    protected virtual void ThrowIfDisposed()
    {
        if (mDisposed)
        {
            ExceptionHelpers.ThrowDisposed(GetType());
        }
    }
}
