/*
 * Connection wrapper whose ReadSegmentAsync2 first returns the buffered prefix bytes and then
 * reads from the wrapped connection. Dispose and the close methods are forwarded directly.
 */
using System;
using System.Threading.Tasks;

#pragma warning disable 1591

internal class PrefixedStream : IConnection, IAsyncReader, IAsyncSource, IFlushable, IDisposable, IClosable
{
	readonly IConnection m_ns;
	[FieldOnly]
	Segment<byte> m_data;
	/// <summary>
	/// TrySet succeeds only once, which marks the first ReadSegmentAsync call.
	/// </summary>
	readonly AtomicFlag m_first_read;

	public PrefixedStream(IConnection ns, Segment<byte> data)
	{
		if (ns == null)
			throw new ArgumentNullException("ns");

		m_ns = ns;
		m_data = data;
		m_first_read = new AtomicFlag();
	}

	public void Dispose()
	{
		m_ns.Dispose();
	}

	public Task CloseAsync()
	{
		return ((IClosable)m_ns).CloseAsync();
	}

	public Task<int> ReadSegmentAsync2(ArraySegment<byte> buffer)
	{
		// A zero-length buffer returns 0 without using the prefix or the connection.
		if (buffer.Count == 0)
			return CompletedTasks.Zero;

		if (m_data.IsEmpty)
			return ((IAsyncSource)m_ns).ReadSegmentAsync2(buffer);

		// For example, 10 prefix bytes and a 4-byte buffer copy 4 and leave 6. A following 8-byte
		// call returns those 6, and only the call after that reaches the connection. A single call
		// never mixes prefix bytes with connection bytes.
		var to_copy = Math.Min(m_data.Count, buffer.Count);
		m_data.Slice(0, to_copy).CopyTo((Segment<byte>)buffer);
		m_data = m_data.Slice(to_copy);
		return CompletedTasks.FromResult(to_copy);
	}

	public Task<int> ReadSegmentAsync(ArraySegment<byte> buffer)
	{
		// This is the send (see IConnection). Only the first call reports the full buffer count
		// without sending; later calls send on the connection.
		if (!m_first_read.TrySet())
			return ((IAsyncReader)m_ns).ReadSegmentAsync(buffer);

		return CompletedTasks.FromResult(buffer.Count);
	}

	public Task CloseAsync2()
	{
		return ((IAsyncReader)m_ns).CloseAsync2();
	}
}
