/*
 * Connection wrapper that forwards every call to the inner connection. Dispose and both close
 * methods do nothing once the shared flag is set, while reads are always forwarded.
 */
using System;
using System.Threading.Tasks;

#pragma warning disable 1591

internal class GuardedStream : IConnection, IAsyncReader, IAsyncSource, IFlushable, IDisposable, IClosable
{
	private readonly IConnection m_ns;
	/// <summary>
	/// This flag is owned outside the class and only read here. Until it is set elsewhere, every
	/// call to Dispose reaches the inner connection.
	/// </summary>
	private readonly AtomicFlag m_disposed;

	public GuardedStream(IConnection ns, AtomicFlag disposed)
	{
		if (ns == null)
			throw new ArgumentNullException("ns");
		if (disposed == null)
			throw new ArgumentNullException("m_disposed");

		m_ns = ns;
		m_disposed = disposed;
	}

	public void Dispose()
	{
		if (m_disposed.IsSet)
			return;

		m_ns.Dispose();
	}

	public Task CloseAsync()
	{
		// An already-completed task is returned, so the inner connection is never closed after the
		// flag is set.
		if (m_disposed.IsSet)
			return CompletedTasks.Completed;

		return ((IClosable)m_ns).CloseAsync();
	}

	public Task<int> ReadSegmentAsync(ArraySegment<byte> buffer)
	{
		return ((IAsyncReader)m_ns).ReadSegmentAsync(buffer);
	}

	public Task<int> ReadSegmentAsync2(ArraySegment<byte> buffer)
	{
		return ((IAsyncSource)m_ns).ReadSegmentAsync2(buffer);
	}

	public Task CloseAsync2()
	{
		if (m_disposed.IsSet)
			return CompletedTasks.Completed;

		return ((IAsyncReader)m_ns).CloseAsync2();
	}
}
