using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Guards a connection of type T: refuses use after close and sending after the sending side is
/// shut down, keeps reads and writes to one at a time, and runs shutdown and close only once.
/// </summary>
internal sealed class AsyncGate<T>
{
	private Task m_shutdown;
	private Task m_close;
	private int m_reading;
	private int m_writing;

	public void EnsureOpen()
	{
		if (m_close != null)
			ExceptionHelpers.ThrowDisposed(typeof(T));
	}

	public void EnsureWritable()
	{
		if (m_shutdown != null)
			throw new InvalidOperationException();
	}

	public void BeginRead()
	{
		if (Interlocked.Exchange(ref m_reading, 1) != 0)
			throw new InvalidOperationException();
	}

	public void EndRead()
	{
		Interlocked.Exchange(ref m_reading, 0);
	}

	public void BeginWrite()
	{
		if (Interlocked.Exchange(ref m_writing, 1) != 0)
			throw new InvalidOperationException();
	}

	public void EndWrite()
	{
		Interlocked.Exchange(ref m_writing, 0);
	}

	/// <summary>
	/// The first call runs the shutdown; later calls get the same task.
	/// </summary>
	public Task RunShutdown(Func<Task> shutdown)
	{
		return RunOnce(ref m_shutdown, shutdown);
	}

	/// <summary>
	/// The first call runs the close; later calls get the same task.
	/// </summary>
	public Task RunClose(Func<Task> close)
	{
		return RunOnce(ref m_close, close);
	}

	/// <summary>
	/// The task is stored before the action runs, so a second caller never starts it again; an
	/// exception thrown by the action faults the stored task.
	/// </summary>
	private static Task RunOnce(ref Task slot, Func<Task> action)
	{
		Task<Task> run = new Task<Task>(action);
		Task existing = Interlocked.CompareExchange(ref slot, run.Unwrap(), null);
		if (existing != null)
			return existing;

		run.RunSynchronously();
		return slot;
	}
}
