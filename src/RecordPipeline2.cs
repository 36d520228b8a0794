using System;
using System.Threading.Tasks;

/// <summary>
/// The send-side record step: encodes a chunk's data into TLS records, protected with the chunk's
/// write cipher when it has one, and puts the encoded bytes into the chunk's payload.
/// </summary>
internal static class RecordPipeline2
{
	public static Func<ChunkWriter, Task<Tls13Result<ChunkWriter>>> CreateProcessor(RecordEncoder recordEncoder, Tls13Configuration configuration, ILogSink logger)
	{
		if (recordEncoder == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(61121));
		}
		if (configuration == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(60124));
		}
		if (logger == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(27385));
		}

		// The encoder splits the data into records and advances the write sequence once per record.
		return writer =>
		{
			Tls13Result<RecordBytes> encoded = recordEncoder.EncodeRecord(writer.Stream, writer.Status, writer.Items, writer.Settings);
			return TaskExtensions2.ToTask(MonadExtensions.Select(encoded, records => writer.WithPayload(records.Bytes)));
		};
	}
}
