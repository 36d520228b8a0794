using System;
using System.Threading.Tasks;

/// <summary>
/// The last send step: writes the encoded records of a chunk to the connection and reports how
/// many bytes went out.
/// </summary>
internal static class RecordCounting
{
	public static Func<ChunkWriter, Task<int>> CreateCounter(IConnection connection)
	{
		if (connection == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(3345));
		}

		// The chunk's own timeout and cancellation apply to the write.
		return async writer =>
		{
			Segment<byte> payload = writer.Payload;
			await TaskExtensions2.ConfigureAwait(StreamExtensions2.WriteMemoryAsync(connection, payload, writer.Delay, writer.CancellationToken), false);
			return payload.Count;
		};
	}
}
