using System;
using System.Threading.Tasks;

/// <summary>
/// The life of a TLS 1.3 data-flow channel: start, close (our close_notify and the peer's), stop,
/// fault and dispose. Each step that may run only once has a Try method that lets the first caller
/// through; the Ensure methods throw when an operation is no longer allowed.
/// </summary>
internal class ChannelLifecycle
{
	private readonly AtomicFlag m_startBegun;

	private readonly AtomicFlag m_started;

	private readonly AtomicFlag m_stopped;

	private readonly AtomicFlag m_closeBegun;

	private readonly AtomicFlag m_endOfStream;

	private readonly AtomicFlag m_completeBegun;

	private readonly AtomicFlag m_disposeBegun;

	private readonly TaskCompleter<object> m_closed;

	private readonly TaskCompleter<object> m_disposed;

	public ChannelLifecycle()
	{
		m_startBegun = new AtomicFlag();
		m_started = new AtomicFlag();
		m_stopped = new AtomicFlag();
		m_closeBegun = new AtomicFlag();
		m_endOfStream = new AtomicFlag();
		m_completeBegun = new AtomicFlag();
		m_disposeBegun = new AtomicFlag();
		m_closed = new TaskCompleter<object>();
		m_disposed = new TaskCompleter<object>();
		CloseCompleter = new TaskCompleter<int>();
		Fault = Option<Exception>.Empty;
		// Sending is allowed until a failure clears the flag.
		SendEnabled = new AtomicFlag();
		SendEnabled.TrySet();
	}

	/// <summary>
	/// Cleared when the channel must send nothing more, not even close_notify.
	/// </summary>
	public AtomicFlag SendEnabled { get; private set; }

	/// <summary>
	/// Completed by the send that closes the channel.
	/// </summary>
	public TaskCompleter<int> CloseCompleter { get; private set; }

	/// <summary>
	/// The error the channel failed with; empty while it has not failed.
	/// </summary>
	public Option<Exception> Fault { get; set; }

	/// <summary>
	/// Set once the channel has handled a record.
	/// </summary>
	public bool HasReceived { get; set; }

	/// <summary>
	/// Completes when the channel is closed.
	/// </summary>
	public Task ClosedTask
	{
		get { return m_closed.Task; }
	}

	/// <summary>
	/// Completes when disposal has ended.
	/// </summary>
	public Task DisposedTask
	{
		get { return m_disposed.Task; }
	}

	public bool HasStarted
	{
		get { return m_startBegun.IsSet; }
	}

	/// <summary>
	/// True from the end of the start until the channel is stopped.
	/// </summary>
	public bool IsRunning
	{
		get { return m_started.IsSet && !m_stopped.IsSet; }
	}

	/// <summary>
	/// True once the peer has closed its side, so nothing more can be received.
	/// </summary>
	public bool IsEndOfStream
	{
		get { return m_endOfStream.IsSet; }
	}

	public bool TryBeginStart()
	{
		return m_startBegun.TrySet();
	}

	public void CompleteStart()
	{
		m_started.TrySet();
	}

	/// <summary>
	/// Lets only the first caller send close_notify.
	/// </summary>
	public bool TryBeginClose()
	{
		return m_closeBegun.TrySet();
	}

	/// <summary>
	/// Marks the peer's side as closed: receiving is over.
	/// </summary>
	public void BeginClose()
	{
		m_endOfStream.TrySet();
	}

	/// <summary>
	/// Ends the close once the closing send is done.
	/// </summary>
	public void EndClose()
	{
		m_closed.TrySetResult(null);
	}

	/// <summary>
	/// Marks the channel closed whatever state the close is in.
	/// </summary>
	public void MarkClosed()
	{
		m_closed.TrySetResult(null);
	}

	public void BeginStop()
	{
		m_stopped.TrySet();
	}

	public bool TryBeginComplete()
	{
		return m_completeBegun.TrySet();
	}

	public bool TryBeginDispose()
	{
		return m_disposeBegun.TrySet();
	}

	public void CompleteDispose()
	{
		m_disposed.TrySetResult(null);
	}

	/// <summary>
	/// Throws once disposal has ended; while it is still running the channel stays usable.
	/// </summary>
	public void ThrowIfDisposed<T>(string objectName)
	{
		if (m_disposed.Task.IsCompleted)
		{
			throw new ObjectDisposedException(objectName);
		}
	}

	/// <summary>
	/// Throws until the channel has been started.
	/// </summary>
	public void EnsureNotStopped(Func<Exception, Exception> wrap)
	{
		if (!m_startBegun.IsSet)
		{
			throw wrap(new InvalidOperationException());
		}
	}

	/// <summary>
	/// Throws, wrapped, the error the channel failed with, or a new error when the channel is closed
	/// or stopped. A close that has only begun still lets the closing reply through.
	/// </summary>
	public void EnsureCanSend(Func<Exception, Exception> wrap)
	{
		ThrowFault(wrap);
		if (m_closed.Task.IsCompleted || m_stopped.IsSet)
		{
			throw wrap(new InvalidOperationException());
		}
	}

	/// <summary>
	/// Throws, wrapped, the error the channel failed with, or a new error when the peer has closed
	/// its side or the channel is closed or stopped.
	/// </summary>
	public void EnsureCanReceive(Func<Exception, Exception> wrap)
	{
		ThrowFault(wrap);
		if (m_endOfStream.IsSet || m_closed.Task.IsCompleted || m_stopped.IsSet)
		{
			throw wrap(new InvalidOperationException());
		}
	}

	private void ThrowFault(Func<Exception, Exception> wrap)
	{
		Exception fault = Fault.ValueOr(null);
		if (fault != null)
		{
			throw wrap(fault);
		}
	}
}
