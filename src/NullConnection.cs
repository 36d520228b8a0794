using System;
using System.Threading.Tasks;

/// <summary>
/// A connection with nothing behind it: receiving reports end of stream, sending takes the whole
/// segment, and closing completes at once.
/// </summary>
internal sealed class NullConnection : IConnection
{
	private static readonly NullConnection s_instance = new NullConnection();

	private NullConnection()
	{
	}

	public static NullConnection Instance
	{
		get { return s_instance; }
	}

	public Task<int> ReadSegmentAsync2(ArraySegment<byte> buffer)
	{
		return CompletedTasks.Zero;
	}

	public Task<int> ReadSegmentAsync(ArraySegment<byte> buffer)
	{
		return CompletedTasks.FromResult(buffer.Count);
	}

	public Task CloseAsync2()
	{
		return CompletedTasks.Completed;
	}

	public Task CloseAsync()
	{
		return CompletedTasks.Completed;
	}

	public void Dispose()
	{
	}
}
