using System;
using Rebex.Security.Cryptography;

/// <summary>
/// Holds a generated key exchange key and its public key data.
/// </summary>
internal class PrivateKeyHandle : IDisposable
{
    private readonly Option<DiffieHellmanHelper> mDisposables;
    private readonly Segment<byte> mKeyBytes;
    private readonly AsymmetricKeyAlgorithmId mAlgorithm;
    private bool mDisposed;

    /// <summary>
    /// Creates the handle.
    /// </summary>
    /// <param name="algorithm">Key algorithm.</param>
    /// <param name="disposables">Key to dispose with this handle, if any.</param>
    /// <param name="keyBytes">Public key data.</param>
    /// <exception cref="ArgumentNullException"><paramref name="keyBytes"/> is not set.</exception>
    public PrivateKeyHandle(AsymmetricKeyAlgorithmId algorithm, Option<DiffieHellmanHelper> disposables, Segment<byte> keyBytes)
    {
        if (keyBytes.IsNull)
        {
            throw new ArgumentNullException(StringLookup.GetString(60937));
        }
        mAlgorithm = algorithm;
        // A null option is turned into an empty one, so Dispose never meets null.
        mDisposables = disposables ?? Option<DiffieHellmanHelper>.Empty;
        mKeyBytes = keyBytes;
        mDisposed = false;
    }

    /// <summary>
    /// Key algorithm.
    /// </summary>
    public AsymmetricKeyAlgorithmId Algorithm
    {
        get { return mAlgorithm; }
    }

    /// <summary>
    /// Key to dispose with this handle, if any.
    /// </summary>
    public Option<DiffieHellmanHelper> Disposables
    {
        get
        {
            ThrowIfDisposed();
            return mDisposables;
        }
    }

    /// <summary>
    /// Public key data.
    /// </summary>
    public Segment<byte> KeyBytes
    {
        get
        {
            ThrowIfDisposed();
            return mKeyBytes;
        }
    }

    /// <summary>
    /// Disposes the held key.
    /// </summary>
    /// <param name="disposing"></param>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            // An empty option does nothing; only a present key is disposed.
            Disposables.Switch(key => key.Dispose(), () => { });
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (mDisposed)
        {
            return;
        }
        // The flag is set after Dispose(true), because Disposables still checks it during
        // disposal.
        Dispose(true);
        mDisposed = true;
    }

    protected virtual void ThrowIfDisposed()
    {
        if (mDisposed)
        {
            ExceptionHelpers.ThrowDisposed(typeof(PrivateKeyHandle));
        }
    }
}
