using System;

/// <summary>
/// Pairs a private key handle with its key exchange group.
/// </summary>
internal class KeyContext : IDisposable
{
    private readonly PrivateKeyHandle mHandle;
    private readonly ExtensionType2 mContext;
    private bool mDisposed;

    /// <summary>
    /// Neither argument is checked for null; ownership of the handle passes to this object.
    /// </summary>
    public KeyContext(PrivateKeyHandle handle, ExtensionType2 context)
    {
        mHandle = handle;
        mContext = context;
        mDisposed = false;
    }

    /// <summary>
    /// The private key handle.
    /// </summary>
    public PrivateKeyHandle Handle
    {
        get
        {
            ThrowIfDisposed();
            return mHandle;
        }
    }

    /// <summary>
    /// The key exchange group.
    /// </summary>
    public ExtensionType2 Context
    {
        get
        {
            ThrowIfDisposed();
            return mContext;
        }
    }

    /// <summary>
    /// Disposes the <see cref="Handle"/>.
    /// </summary>
    /// <param name="disposing"></param>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposal goes through Handle, which still passes its check because mDisposed is set
            // only afterwards.
            Handle.Dispose();
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Repeated Dispose calls are ignored.
        if (mDisposed) return;
        Dispose(true);
        mDisposed = true;
    }

    protected virtual void ThrowIfDisposed()
    {
        if (mDisposed)
        {
            ExceptionHelpers.ThrowDisposed(typeof(KeyContext));
        }
    }
}
