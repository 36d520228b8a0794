/*
 * Wraps a stream in one of three modes, chosen by the factory method. Direct mode layers a
 * buffering wrapper over a non-closing wrapper. Tracked mode wraps the stream again with write
 * tracking each time Transform is set. Buffered mode keeps the stream as given. The current inner
 * stream sits in an atomic reference, and Detach moves it into a new direct wrapper. Instance
 * members other than Dispose throw ObjectDisposedException once the wrapper is disposed.
 */
using System;
using System.IO;
using System.Threading;

/// <summary>
/// Represents a wrapper around a stream.
/// </summary>
internal sealed class StreamWrapper2 : IDisposable, IConfigSource
{
    private enum StreamMode
    {
        Direct = 1,
        Tracked = 2,
        Buffered = 4
    }

    private readonly StreamMode _mode;
    private readonly Lazy<StreamState> _state;

    private bool _isDirty;
    private bool _disposed;
    private AtomicReference<Stream> _innerStream;
    private INode _transform;

    private StreamWrapper2(Stream innerStream, StreamMode mode)
    {
        if (innerStream == null) 
            throw new ArgumentNullException(StringLookup.GetString(52177));

        // Only Direct mode adds the two wrapper layers. Tracked and Buffered modes store the
        // caller's stream object itself.
        _innerStream = new AtomicReference<Stream>(mode == StreamMode.Direct ? new BufferedStreamWrapper(new NonClosingStream(innerStream, true), true) : innerStream);
        _mode = mode;

        _disposed = false;

        // With PublicationOnly, concurrent first reads may each build a StreamState, but they all
        // receive the one instance that was published first.
        _state = new Lazy<StreamState>(() => new StreamState(), LazyThreadSafetyMode.PublicationOnly);
    }

    internal INode Transform
    {
        get
        {
            ThrowIfDisposed();
            return _transform;
        }

        set
        {
            ThrowIfDisposed();
            _transform = value;

            // In tracked mode, each assignment wraps whatever stream is current, including a
            // tracking wrapper added by an earlier assignment. In other modes, only the field
            // changes.
            if (IsTracked)
            {
                Stream stream = _innerStream.Value;
                _innerStream.Exchange(StreamExtensions.TrackWrites(stream, _transform, this));
            }
        }
    }

    public bool IsDirect
    {
        get
        {
            ThrowIfDisposed();
            return _mode == StreamMode.Direct;
        }
    }

    internal StreamState Status
    {
        get
        {
            ThrowIfDisposed();
            return _state.Value;
        }
    }

    private bool IsTracked
    {
        get
        {
            ThrowIfDisposed();
            return _mode == StreamMode.Tracked;
        }
    }

    public bool IsDirty
    {
        get
        {
            ThrowIfDisposed();
            return _isDirty;
        }
    }

    internal void SetDirty(bool dirty)
    {
        ThrowIfDisposed();
        _isDirty = dirty;
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // The flag is set only after DoDispose returns. If disposing the inner stream throws, a
        // later Dispose call tries again.
        this.DoDispose(true);
        _disposed = true;
    }

    IPropertyBag IConfigSource.Configuration
    {
        get
        {
            ThrowIfDisposed();
            // The configuration exposed is the lazily created StreamState, so reading it creates
            // that state on first use.
            return Status;
        }
    }

    public static StreamWrapper2 OpenDirect(Stream stream)
    {
        return new StreamWrapper2(stream, StreamMode.Direct);
    }

    public static StreamWrapper2 OpenTracked(Stream stream)
    {
        return new StreamWrapper2(stream, StreamMode.Tracked);
    }

    internal static StreamWrapper2 CreateInMemory()
    {
        return new StreamWrapper2(new MemoryStream(), StreamMode.Buffered);
    }

    internal static StreamWrapper2 OpenWithTransform(Stream stream, INode transform)
    {
        // A null transform is rejected before any wrapper exists. The wrapper is then created in
        // tracked mode with Transform set immediately, so its stream is tracking-wrapped before it
        // is returned.
        if (transform == null)
            throw new ArgumentNullException(StringLookup.GetString(27376));

        var wrapper = new StreamWrapper2(stream, StreamMode.Tracked);
        wrapper.Transform = transform;

        return wrapper;
    }

    public static StreamWrapper2 WrapBuffered(Stream stream)
    {
        return new StreamWrapper2(stream, StreamMode.Buffered);
    }

    internal StreamWrapper2 Detach()
    {
        ThrowIfDisposed();

        // A direct wrapper is already in the detached form, so it is handed back as is.
        if (IsDirect)
            return this;

        StreamWrapper2 detached = OpenDirect(GetStream());
        // The stream now belongs to the detached wrapper, and clearing the reference keeps this
        // wrapper's Dispose from disposing it.
        _innerStream = null;

        return detached;
    }

    public Stream GetStream()
    {
        ThrowIfDisposed();
        return _innerStream.Value;
    }

    private void DoDispose(bool disposing)
    {
        // The null check covers wrappers whose stream was handed off by Detach.
        if (disposing && _innerStream != null)
            _innerStream.Value.Dispose();
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(this.GetType().FullName);
    }
}
