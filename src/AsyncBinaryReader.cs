/*
 * Reads bytes, single bytes, byte-backed enums and big-endian 16-bit values from a pooled buffer
 * that fills itself from a connection. Each async method first awaits ReadBytesAsync until enough
 * bytes are buffered, then runs the matching synchronous reader in a continuation. The synchronous
 * readers peek at the written bytes and consume what they use. All readers share ByteBuffer's read
 * position, so the order of calls decides which bytes each one gets.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

class AsyncBinaryReader
{
	private readonly IConnection connection;
	private PooledBufferWriter<byte> byteBuffer;

	public AsyncBinaryReader(PooledBufferWriter<byte> buffer, IConnection connection)
	{
		if (buffer == null)
			throw new ArgumentNullException(StringLookup.GetString(20084));

		ByteBuffer = buffer;
		if (connection == null)
			throw new ArgumentNullException(StringLookup.GetString(28530));

		this.connection = connection;
	}

	public PooledBufferWriter<byte> ByteBuffer
	{
		get
		{
			return byteBuffer;
		}
		private set
		{
			byteBuffer = value;
		}
	}

	/// <summary>
	/// Completes once at least count bytes are buffered and consumes none of them.
	/// ReadBytesStateMachine does the work, starting at state -1.
	/// </summary>
	[SealedType(typeof(AsyncBinaryReader.ReadBytesStateMachine))]
	[DebuggerStepThrough]
	public Task ReadBytesAsync(int count)
	{
		AsyncBinaryReader.ReadBytesStateMachine stateMachine = new AsyncBinaryReader.ReadBytesStateMachine();
		stateMachine.owner = this;
		stateMachine.count = count;
		stateMachine.builder = AsyncTaskBuilder.Create();
		stateMachine.state = -1;
		AsyncTaskBuilder builder = stateMachine.builder;
		builder.Start<AsyncBinaryReader.ReadBytesStateMachine>(ref stateMachine);
		return stateMachine.builder.Task;
	}

	/// <summary>
	/// Peeks at the next byte and consumes it only on a match. On a mismatch it throws
	/// PoolException with the caller's message or a default text holding both values, and the byte
	/// stays buffered.
	/// </summary>
	public byte ExpectByte(byte expected, string message = null)
	{
		Segment<byte> bytes = ByteBuffer.GetWrittenMemory(1);
		byte actual = bytes[0];

		if (expected != actual)
		{
			string strValue = message ?? StringLookup.GetString(128939) + expected.ToString(StringLookup.GetString(127043)) + StringLookup.GetString(127040) + actual.ToString(StringLookup.GetString(127043)) + StringLookup.GetString(18389);

			throw new PoolException(strValue);
		}
		
		ByteBuffer.Consume(1);
		
		return expected;
	}

	/// <summary>
	/// Consumes the next byte only if the predicate accepts it; otherwise it throws and leaves the
	/// byte in place.
	/// </summary>
	public byte ExpectByteWhere(Predicate<byte> predicate, string message = null)
	{
		Segment<byte> bytes = ByteBuffer.GetWrittenMemory(1);
		byte value = bytes[0];
		
		if (predicate(value))
		{
			ByteBuffer.Consume(1);
			return value;
		}

		string strValue = message ?? StringLookup.GetString(127095);

		throw new PoolException(strValue);
	}

	public Task<T> ReadAndProjectAsync<T>(int count, Func<Segment<byte>, T> selector)
	{
		return ReadBytesAsync(count).ContinueWith<T>(task => ReadAndProject<T>(count, selector));
	}

	/// <summary>
	/// The selector's result leaves the handler through the captured local, and the handler returns
	/// count to ConsumeWith.
	/// </summary>
	public T ReadAndProject<T>(int count, Func<Segment<byte>, T> selector)
	{
		T result = default(T);
		ByteBuffer.ConsumeWith(new SyncSegmentHandler<byte>(segment =>
		{
			result = selector((Segment<byte>)segment);
			return count;
		}));
		return result;
	}

	public Task<byte[]> ReadArrayAsync(int count)
	{
		return ReadBytesAsync(count).ContinueWith<byte[]>(task => ReadBytes(count));
	}

	/// <summary>
	/// Copies count bytes into a new array, so the result does not depend on the buffer after
	/// Consume.
	/// </summary>
	public byte[] ReadBytes(int count)
	{
		ArraySegment<byte> arraySegment = ByteBuffer.GetWrittenSegmentOf(count);
		byte[] destinationArray = new byte[count];
		Array.Copy(arraySegment.Array, arraySegment.Offset, destinationArray, 0, count);
		ByteBuffer.Consume(count);
		return destinationArray;
	}

	/// <summary>
	/// Only enums backed by byte are supported; any other underlying type throws
	/// NotSupportedException.
	/// </summary>
	public T ReadEnum<T>()
	{
		Type underlyingType = Enum.GetUnderlyingType(typeof(T));

		if (underlyingType == typeof(byte))
		{
			Segment<byte> bytes = ByteBuffer.GetWrittenMemory(1);
			T obj = (T)Enum.ToObject(typeof(T), bytes[0]);
			ByteBuffer.Consume(1);
			
			return obj;
		}

		throw new NotSupportedException();
	}

	public Task<T> ReadEnumAsync<T>()
	{
		// The type check runs before any read is started, so unsupported enums fail at once
		// without touching the connection.
		Type underlyingType = Enum.GetUnderlyingType(typeof(T));

		if (underlyingType == typeof(byte))
			return ReadBytesAsync(1).ContinueWith<T>(task => this.ReadEnum<T>());

		throw new NotSupportedException();
	}

	public Task<ushort> ReadUInt16Async()
	{
		return ReadBytesAsync(2).ContinueWith<ushort>(task => this.ReadUInt16());
	}

	public ushort ReadUInt16()
	{
		ArraySegment<byte> arraySegment = ByteBuffer.GetWrittenSegmentOf(2);
		// Most significant byte first: bytes 0x01 0x02 give 258.
		ushort num = ByteArrayUtilities.ReadUInt16BigEndian(arraySegment.Array, arraySegment.Offset);
		ByteBuffer.Consume(2);
		
		return num;
	}

	public Task<byte> ReadByteAsync()
	{
		return ReadBytesAsync(1).ContinueWith<byte>(task => this.ReadByte());
	}

	public byte ReadByte()
	{
		Segment<byte> bytes = ByteBuffer.GetWrittenMemory(1);
		byte num = bytes[0];
		ByteBuffer.Consume(1);
		
		return num;
	}

	/// <summary>
	/// State -1 means running, 0 means suspended on a buffer read, and -2 means finished.
	/// </summary>
	[StructLayout(LayoutKind.Auto)]
	private struct ReadBytesStateMachine : IAsyncStateMachine
	{
		public int state;
		public AsyncTaskBuilder builder;
		public AsyncBinaryReader owner;
		public int count;
		private ResultAwaiter<int> awaiter;

		void IAsyncStateMachine.MoveNext()
		{
			try
			{
				ResultAwaiter<int> currentAwaiter;

				// On resume, GetResult surfaces any read failure, and the loop then checks the
				// count again. The capacity check runs only on first entry, because a count above
				// Capacity could never be satisfied.
				if (state == 0)
				{
					currentAwaiter = awaiter;
					awaiter = default(ResultAwaiter<int>);
					state = -1;
					currentAwaiter.GetResult();
				}
				else if (count > owner.ByteBuffer.Capacity)
					throw new ArgumentOutOfRangeException(StringLookup.GetString(58145), StringLookup.GetString(127004));

				// Each pass reads more from the connection into the buffer. For example, count 4
				// with 1 byte written keeps reading until 4 or more are written.
				while (owner.ByteBuffer.WrittenCount < count)
				{
					currentAwaiter = TaskExtensions2.ConfigureAwait2<int>(owner.ByteBuffer.ReadAsync(new AsyncSegmentAction<byte>(((IAsyncSource)owner.connection).ReadSegmentAsync2)), false).GetAwaiter();

					if (!currentAwaiter.IsCompleted)
					{
						// The awaiter and state 0 are saved before suspending, so the next
						// MoveNext takes the resume branch.
						state = 0;
						awaiter = currentAwaiter;
						builder.AwaitUnsafeOnCompleted<ResultAwaiter<int>, AsyncBinaryReader.ReadBytesStateMachine>(ref currentAwaiter, ref this);
						return;
					}

					currentAwaiter.GetResult();
				}
			}
			catch (Exception ex)
			{
				// Every exception, including the capacity check, faults the returned task instead
				// of being thrown from ReadBytesAsync.
				state = -2;
				builder.SetException(ex);
				return;
			}

			state = -2;
			builder.SetResult();
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			builder.AwaitOnCompleted(stateMachine);
		}
	}
}
