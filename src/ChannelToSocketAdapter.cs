using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Exposes an <see cref="IConnection"/> as a socket.
/// </summary>
internal class ChannelToSocketAdapter : ISocket, ITimedStream, IDisposable
{
	#region Constants

	/// <summary>
	/// Constant that represents no timeout
	/// </summary>
	/// <remarks>
	/// If you find "-1" written in your code, use this constant instead.
	/// </remarks>
	public const int NoTimeout = -1;

	/// <summary>
	/// Read buffer allocation length.
	/// </summary>
	private const int READ_BUFFER_SIZE = 8 << 10; // 8 kB

	// error messages

	private const string ERR_SOCKET_RECONNECTED = "ChannelToRebexSocketAdapter - could not reconnect socket.";

	#endregion // Constants

	#region Fields

	/// <summary>
	/// Underlying network channel.
	/// </summary>
	private readonly IConnection NetworkChannel;

	/// <summary>
	/// Remote endpoint of the network channel.
	/// </summary>
	private readonly EndPoint remoteEndPoint;

	/// <summary>
	/// Local endpoint of the network channel.
	/// </summary>
	private readonly EndPoint localEndPoint;

	/// <summary>
	/// Flag to handle multiple calls to Dispose.
	/// </summary>
	private bool isDisposed;

	/// <summary>
	/// Pending asynchronous read operation.
	/// </summary>
	private Task<int> readTask;

	/// <summary>
	/// Read buffer stored for later use.
	/// </summary>
	private Segment<byte> readBuffer;

	/// <summary>
	/// Set when the channel has reported the end of data.
	/// </summary>
	private readonly AtomicFlag endOfData;
	#endregion

	/// <summary>
	/// Read/Write timeout of the socket in miliseconds.
	/// </summary>
	private int timeoutInMs;

	#region Constructors

	/// <summary>
	/// Initializes a new instance of the ChannelToSocketAdapter class.
	/// </summary>
	/// <param name="networkChannel">A network channel to wrap.</param>
	/// <param name="endPoint">Remote endpoint of the channel.</param>
	/// <param name="localEndPoint">Local endpoint of the channel.</param>
	public ChannelToSocketAdapter(IConnection networkChannel, EndPoint endPoint, EndPoint localEndPoint)
	{
		if (networkChannel == null)
			throw new ArgumentNullException("networkChannel");

		if (endPoint == null)
			throw new ArgumentNullException("endPoint");

		if (localEndPoint == null)
			throw new ArgumentNullException("localEndPoint");

		this.NetworkChannel = networkChannel;

		this.remoteEndPoint = endPoint;
		this.localEndPoint = localEndPoint;

		this.endOfData = new AtomicFlag();
		// Reads and writes start with no time-out until Timeout is set.
		this.timeoutInMs = ChannelToSocketAdapter.NoTimeout;
	}
	#endregion // Constructors

	/// <summary>
	/// Releases all resources used by this ChannelToSocketAdapter instance.
	/// </summary>
	public void Dispose()
	{
		// The flag makes repeated Dispose calls do nothing, so the channel is disposed at most
		// once.
		if (!this.isDisposed)
		{
			this.DisposeCore(true);
			this.isDisposed = true;
		}
	}

	#region Socket Compatibility

	/// <summary>
	/// Determines whether data can be read.
	/// </summary>
	/// <param name="microSeconds">Time to wait in microseconds.</param>
	/// <returns>True if data are available.</returns>
	public bool Poll(int microSeconds)
	{
		// Poll only ever reports read readiness; the mode argument is ignored by the overload.
		return this.Poll(microSeconds, SelectMode.SelectRead);
	}

	/// <summary>
	/// Reads data.
	/// </summary>
	/// <param name="buffer">Buffer to read to.</param>
	/// <param name="offset">Start to buffer offset.</param>
	/// <param name="length">Bytes to read.</param>
	/// <returns>Number of bytes received, zero at the end of data.</returns>
	public int Receive(byte[] buffer, int offset, int length)
	{
		this.ThrowIfDisposed();

		// Receive without flags only adds the SocketFlags argument.
		return this.Receive(buffer, offset, length, SocketFlags.None);
	}

	/// <summary>
	/// Sends given data.
	/// </summary>
	/// <param name="buffer">Data to send.</param>
	/// <param name="offset">Where to starting sending from.</param>
	/// <param name="length">Bytes to send.</param>
	/// <returns>Number of bytes sent.</returns>
	public int Send(byte[] buffer, int offset, int length)
	{
		this.ThrowIfDisposed();

		// Send without flags only adds the SocketFlags argument.
		return this.Send(buffer, offset, length, SocketFlags.None);
	}

	/// <summary>
	/// Read/Write timeout in milliseconds; <see cref="NoTimeout"/> if none.
	/// </summary>
	public int Timeout
	{
		get
		{
			this.ThrowIfDisposed();
			return this.timeoutInMs;
		}
		set
		{
			this.ThrowIfDisposed();
			// Zero and negative values both mean no time-out, so Timeout = 0 reads back as -1.
			this.timeoutInMs = value <= 0 ? ChannelToSocketAdapter.NoTimeout : value;
		}
	}

	/// <summary>
	/// Always true.
	/// </summary>
	public bool IsConnected
	{
		get
		{
			this.ThrowIfDisposed();
			// No connection state is tracked, so this reports true until disposal, after which it
			// throws.
			return true;
		}
	}

	/// <summary>
	/// Gets the endpoint passed second to the constructor.
	/// </summary>
	public EndPoint RemoteEndPoint
	{
		get
		{
			this.ThrowIfDisposed();
			return this.remoteEndPoint;
		}
	}

	/// <summary>
	/// Gets the endpoint passed third to the constructor.
	/// </summary>
	public EndPoint LocalEndPoint
	{
		get
		{
			this.ThrowIfDisposed();
			return this.localEndPoint;
		}
	}

	/// <summary>
	/// Determines whether data can be read. Starts a background read if none is pending.
	/// </summary>
	/// <param name="microSeconds">Time to wait in microseconds.</param>
	/// <param name="mode">Ignored.</param>
	/// <returns>True if data are available or the end of data has been reached.</returns>
	public bool Poll(int microSeconds, SelectMode mode)
	{
		this.ThrowIfDisposed();

		// A buffer sliced to a non-zero offset still holds bytes left from an earlier read, so
		// data is already available without touching the channel.
		if (!this.readBuffer.IsNull && this.readBuffer.Offset != 0)
			return true;

		if (this.readTask != null)
		{
			// A zero-time check first, then a yield, gives a read that is just finishing a chance
			// to complete before waiting the full time.
			bool completed = this.WaitForTimeoutOrFinish(0);
			if (!completed)
				Thread.Sleep(0);

			return this.WaitForTimeoutOrFinish(microSeconds);
		}

		// After the end of data Poll reports readable so the caller proceeds to a Receive that
		// returns zero.
		if (this.endOfData.IsSet)
			return true;

		// The 8 kB buffer is allocated once and reused; later polls only start a new read into it.
		if (this.readBuffer.IsNull)
			this.readBuffer = ArrayExtensions.AsSlice(new byte[READ_BUFFER_SIZE]);

		// The background read fills the internal buffer; Receive later consumes it, so a caller that
		// polls before receiving never loses data.
		this.readTask = ((IAsyncSource)this.NetworkChannel).ReadSegmentAsync2((ArraySegment<byte>)this.readBuffer);
		return this.WaitForTimeoutOrFinish(microSeconds);
	}

	/// <summary>
	/// Not supported; the channel is already connected.
	/// </summary>
	public void Connect(EndPoint remoteEP)
	{
		this.ThrowIfDisposed();
		this.ThrowInvalidOperation();
	}

	/// <summary>
	/// Not supported; the channel is already connected.
	/// </summary>
	public void Connect(string host, int port)
	{
		this.ThrowIfDisposed();
		this.ThrowInvalidOperation();
	}

	/// <summary>
	/// Sends given data.
	/// </summary>
	/// <param name="buffer">Data to send.</param>
	/// <param name="offset">Where to starting sending from.</param>
	/// <param name="length">Bytes to send.</param>
	/// <param name="flags">Socket flags. Gets ignored.</param>
	/// <returns>Number of bytes sent.</returns>
	public int Send(byte[] buffer, int offset, int length, SocketFlags flags)
	{
		this.ThrowIfDisposed();

		ArraySegment<byte> segment = new ArraySegment<byte>(buffer, offset, length);
		// Every send is bounded by the configured time-out when one is set.
		Task<int> writeTask = this.MayTimeout(((IAsyncReader)this.NetworkChannel).ReadSegmentAsync(segment));

		// Waiting this way rethrows the first inner exception rather than an AggregateException.
		TaskExtensions2.WaitFirstException(writeTask);
		return writeTask.Result;
	}

	/// <summary>
	/// Reads incomming data.
	/// </summary>
	/// <param name="buffer">Buffer to read to.</param>
	/// <param name="offset">Start to buffer offset.</param>
	/// <param name="length">Bytes to read.</param>
	/// <param name="flags">Command flags.</param>
	/// <returns>Number of bytes received, zero at the end of data.</returns>
	public int Receive(byte[] buffer, int offset, int length, SocketFlags flags)
	{
		this.ThrowIfDisposed();

		Segment<byte> outputBuffer = ArrayExtensions.SliceRange(buffer, offset, length);

		#region Read immediately using prepared buffer or awaiting	asynchronous	reading.

		// A null output segment yields zero bytes without reading.
		if (outputBuffer.IsNull)
			return 0;

		// Once the channel has reported the end of data, every later read returns zero without
		// calling the channel.
		if (this.endOfData.IsSet)
			return 0;

		// Leftover bytes are served before any new read so data stays in order.
		if (this.readBuffer.Offset != 0)
		{
			// copy partial data from internal buffer
			return this.ReadFromReadBuffer(outputBuffer);
		}

		// With no pending background read, the data goes straight to the caller's buffer and the
		// internal buffer is bypassed.
		if (this.readTask == null)
		{
			// no pending read, read directly to the output buffer
			Task<int> directRead = this.MayTimeout(((IAsyncSource)this.NetworkChannel).ReadSegmentAsync2((ArraySegment<byte>)outputBuffer));
			TaskExtensions2.WaitFirstException(directRead);
			return directRead.Result;
		}

		// wait for async receive to complete
		Task<int> readOperation = this.MayTimeout(this.readTask);
		TaskExtensions2.WaitFirstException(readOperation);
		// The task is cleared only after it finishes; if waiting throws, the pending read is kept
		// for the next call.
		this.readTask = null;

		int bytesReceived = readOperation.Result;
		#endregion

		if (bytesReceived == 0)
		{
			// the socket has shut down, signal the end of data
			this.endOfData.TrySet();
		}

		// The buffer is narrowed to the bytes actually received, e.g. 300 of 8192, before copying
		// to the caller.
		this.readBuffer = this.readBuffer.Slice(0, bytesReceived);
		return this.ReadFromReadBuffer(outputBuffer);
	}

	/// <summary>
	/// Shuts down the ChannelToSocketAdapter instance.
	/// </summary>
	/// <param name="how">One value representing a way to shut down the ChannelToSocketAdapter.</param>
	/// <remarks>
	/// Does nothing for <see cref="SocketShutdown.Receive"/>.
	/// </remarks>
	public void Shutdown(SocketShutdown how)
	{
		this.ThrowIfDisposed();

		// Only sending can be shut down; a receive shutdown returns without closing the channel.
		if (how == SocketShutdown.Receive)
			return;

		Task task = ((IAsyncReader)this.NetworkChannel).CloseAsync2();
		// Blocks until the channel has closed, matching a socket's synchronous shutdown.
		task.Wait();
	}

	/// <summary>
	/// Releases all resources associated with this instance.
	/// </summary>
	public void Close()
	{
		this.Dispose();
	}

	#endregion // Socket Compatibility

	#region Private Methods & Functions

	/// <summary>
	/// Extensibility point. Inheritors of the class can have special 
	/// handling during Dispose.
	/// </summary>
	/// <param name="disposing">True if called from Dispose.</param>
	protected void DisposeCore(bool disposing)
	{
		if (disposing)
			this.NetworkChannel.Dispose();
	}

	/// <summary>
	/// Applies the time-out to the given task, if a time-out is set.
	/// </summary>
	private Task<int> MayTimeout(Task<int> task)
	{
		if (this.timeoutInMs == ChannelToSocketAdapter.NoTimeout)
			return task;

		return TaskExtensions2.WithTimeout(task, this.timeoutInMs);
	}

	/// <summary>
	/// Throws because the operation is not supported.
	/// </summary>
	private void ThrowInvalidOperation()
	{
		throw new InvalidOperationException(StringLookup.GetString(28429));
	}

	/// <summary>
	/// Waits for the pending read up to the given time.
	/// </summary>
	/// <param name="microSeconds">Time to wait in microseconds; no wait if not positive.</param>
	/// <returns>True if the pending read is completed.</returns>
	private bool WaitForTimeoutOrFinish(int microSeconds)
	{
		int timeout = microSeconds;

		if (timeout > 0)
		{
			// Converts microseconds to milliseconds with rounding, e.g. 2500 µs becomes 2 ms under
			// banker's rounding and 1500 µs also 2 ms.
			double timeInMilliseconds = microSeconds * 0.001;
			int timeInMs = Convert.ToInt32(timeInMilliseconds);

			// The result of Wait is ignored; IsCompleted below is read instead, which also covers
			// a task that finished faulted.
			this.readTask.Wait(timeInMs);
		}

		return this.readTask.IsCompleted;
	}

	/// <summary>
	/// Copies available data from the internal read buffer to the output buffer.
	/// </summary>
	/// <param name="outputBuffer">The buffer to copy data to.</param>
	/// <returns>Number of bytes copied.</returns>
	private int ReadFromReadBuffer(Segment<byte> outputBuffer)
	{
		// Copies at most what both sides hold, e.g. an output of 100 bytes from a buffer of 300
		// takes 100 and leaves 200.
		int bytesToBeRead = Math.Min(outputBuffer.Count, this.readBuffer.Count);

		Segment<byte> source = this.readBuffer.Slice(0, bytesToBeRead);
		source.CopyTo(outputBuffer);

		// keep the rest, or clear the whole buffer when everything was read
		this.readBuffer = bytesToBeRead < this.readBuffer.Count
			? this.readBuffer.Slice(bytesToBeRead)
			: SegmentExtensions.ClearBytes(ArrayExtensions.AsSlice(this.readBuffer.Array));
		// When everything was copied, the whole array is zeroed and reset to full length so the
		// next poll can reuse it.
		return bytesToBeRead;
	}

	/// <summary>
	/// Throws if this ChannelToSocketAdapter has been disposed.
	/// </summary>
	/// <exception cref="ObjectDisposedException">ChannelToSocketAdapter has been already disposed.</exception>
	private void ThrowIfDisposed()
	{
		if (this.isDisposed)
			throw new ObjectDisposedException(typeof(ChannelToSocketAdapter).FullName);
	}

	#endregion // Private Methods & Functions
}
