using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Tracks which directions of a TLS connection are still usable and the one shutdown of the
/// sending side that the first caller runs and later callers wait for.
/// </summary>
internal sealed class ShutdownState
{
	private readonly TaskCompletionSource<object> m_shutdownDone = new TaskCompletionSource<object>();
	private int m_shutdownStarted;
	private volatile bool m_sendEnabled;
	private volatile bool m_receiveEnabled;

	public bool IsSendEnabled
	{
		get { return m_sendEnabled; }
		set { m_sendEnabled = value; }
	}

	public bool IsReceiveEnabled
	{
		get { return m_receiveEnabled; }
		set { m_receiveEnabled = value; }
	}

	/// <summary>
	/// Completes when the shutdown started by TryBeginShutdown has ended.
	/// </summary>
	public Task ShutdownTask
	{
		get { return m_shutdownDone.Task; }
	}

	public void ThrowIfWriteClosed(Func<Exception, Exception> wrap)
	{
		if (!m_sendEnabled)
			throw wrap(new InvalidOperationException());
	}

	public void ThrowIfReadClosed(Func<Exception, Exception> wrap)
	{
		if (!m_receiveEnabled)
			throw wrap(new InvalidOperationException());
	}

	/// <summary>
	/// True only for the first caller, who then runs the shutdown; sending is disabled from here on.
	/// </summary>
	public bool TryBeginShutdown()
	{
		if (Interlocked.Exchange(ref m_shutdownStarted, 1) != 0)
			return false;

		m_sendEnabled = false;
		return true;
	}

	public void EndShutdown()
	{
		m_shutdownDone.TrySetResult(null);
	}

	/// <summary>
	/// The connection is torn down: neither direction can be used any more.
	/// </summary>
	public void Abort()
	{
		m_sendEnabled = false;
		m_receiveEnabled = false;
	}

	/// <summary>
	/// Stops sending application data while the connection is being reset.
	/// </summary>
	public void Cancel()
	{
		m_sendEnabled = false;
	}

	/// <summary>
	/// The reset has finished: nothing more is received, and anyone waiting for the shutdown is
	/// released.
	/// </summary>
	public void Complete()
	{
		m_receiveEnabled = false;
		m_shutdownDone.TrySetResult(null);
	}
}
