/*
 * Holds one pending transfer into a caller's buffer. Start records the buffer, offset, count and
 * callback. Supply copies at most one chunk into it, sets the event, and then runs the callback
 * outside the lock. Finish waits on that event and returns the bytes copied. Each Start must be
 * followed by Finish before the next Start.
 */
using System;
using System.Threading;

internal class BufferedAsyncResult : IAsyncResult
{
    readonly private object _syncRoot;

    readonly private ManualResetEvent _completedEvent;

    private byte[] _buffer;

    private int _offset;

    private int _remaining;

    private int _transferred;

    private object _asyncState;

    private AsyncCallback _callback;

    private bool _isCompleted;

    private bool _isPending;

    public BufferedAsyncResult()
    {
        // Starts as true so that the first Start is allowed and a Finish before any Start throws.
        _isCompleted = true;
        _syncRoot = new object();
        _completedEvent = new ManualResetEvent(false);
    }

    public void Start(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
    {
        lock (_syncRoot)
        {
            if (!_isCompleted)
            {
                throw new InvalidOperationException("PendingWrite is in progress");
            }

            _completedEvent.Reset();
            _isCompleted = false;
            _buffer = buffer;
            _offset = offset;
            _remaining = count;
            _transferred = 0;
            _callback = callback;
            _asyncState = state;
            // Cleared after one Supply, so each Start accepts only a single chunk of data.
            _isPending = true;
        }
    }

    public int Supply(byte[] data, int offset, int count)
    {
        int copied;
        AsyncCallback callback;
        lock (_syncRoot)
        {
            if (!_isPending)
            {
                // With nothing pending, no data is taken and the caller sees 0 bytes consumed.
                return 0;
            }

            // With 10 bytes remaining and count 25, 10 bytes are copied and the caller keeps the
            // other 15.
            copied = Math.Min(_remaining, count);
            Array.Copy(data, offset, _buffer, _offset, copied);
            _offset += copied;
            _remaining -= copied;
            _transferred += copied;
            _isPending = false;
            callback = _callback;
            _completedEvent.Set();
        }

        if (callback != null)
        {
            callback.Invoke(this);
        }

        return copied;
    }

    public int Finish()
    {
        if (_isCompleted)
        {
            throw new InvalidOperationException("No PendingWrite to wait");
        }

        // IsCompleted stays false until this point, even after Supply has signalled.
        _completedEvent.WaitOne();
        _isCompleted = true;
        return _transferred;
    }

    object IAsyncResult.AsyncState
    {
        get
        {
            return this._asyncState;
        }
    }

    WaitHandle IAsyncResult.AsyncWaitHandle
    {
        get
        {
            return this._completedEvent;
        }
    }

    bool IAsyncResult.CompletedSynchronously
    {
        get
        {
            return false;
        }
    }

    bool IAsyncResult.IsCompleted
    {
        get
        {
            return this._isCompleted;
        }
    }
}
