/*
 * Builds asynchronous pipeline steps that watch handshake messages for a protocol downgrade. Both
 * delegates pass messages to IsDowngrade, which stores the first ClientHello and the first
 * ServerHello in a shared PendingState. The ClientHello has to be stored first, because the error
 * path reads it back. When the stored ServerHello reports NeedsSupportedVersions,
 * CreateDowngradeError builds a failed result from the two hellos and the newest collected
 * transcript bytes, and returns it as a value instead of throwing.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

internal static class AsyncReaders
{
	public static Func<Tls13Result<HandshakeMessage2>, UnitValue, IExecutionContext, Task<ResultBox<UnitValue, Tls13Result<HandshakeMessage2>>>> CreateReaderDelegate(PendingState state)
	{
		if (state == null)
			throw new ArgumentNullException(StringLookup.GetString(28668));

		// Passes the message through unchanged unless it is the first ServerHello and that
		// ServerHello flags a downgrade.
		return async (message, unit, context) =>
		{
			if (await TaskExtensions2.ConfigureAwait2(IsDowngrade(message.Value, state), false))
				return CreateDowngradeError<HandshakeMessage2>(state, context);

			return ResultFactory.CreateValue<Tls13Result<HandshakeMessage2>, UnitValue>(UnitValue.Instance, message);
		};
	}

	public static Func<Tls13Result<HandshakeContext>, UnitValue, IExecutionContext, Task<ResultBox<UnitValue, Tls13Result<HandshakeContext>>>> CreateWriterDelegate(PendingState state)
	{
		if (state == null)
			throw new ArgumentNullException(StringLookup.GetString(28668));

		return async (message, unit, context) =>
		{
			// Checks each connection's Source in order and stops at the first downgrade; empty
			// sources are skipped.
			using (var en = message.Value.Connections.GetEnumerator())
			{
				while (en.MoveNext())
				{
					var item = en.Current;
					var extension = item.Source;
					if (extension.IsEmpty)
						continue;
					if (await TaskExtensions2.ConfigureAwait2(IsDowngrade(extension, state), false))
						return CreateDowngradeError<HandshakeContext>(state, context);
				}
			}

			return ResultFactory.CreateValue<Tls13Result<HandshakeContext>, UnitValue>(UnitValue.Instance, message);
		};
	}

	private static Task<bool> IsDowngrade(HandshakeMessage2 message, PendingState state)
	{
		if (message.Header.MessageType == RecordType.ClientHello)
		{
			if (state.ReadState.IsNone)
				state.ReadState = (Option<ClientHelloMessage>) (message as ClientHelloMessage);
			return CompletedTasks.FalseTask;
		}

		// Only the first ServerHello is inspected: once WriteState is set, later messages of any
		// type return false.
		if (state.WriteState.IsSome || message.Header.MessageType != RecordType.ServerHello)
			return CompletedTasks.FalseTask;

		var serverHello = message as ServerHelloMessage;
		state.WriteState = (Option<ServerHelloMessage>) serverHello;
		return serverHello.NeedsSupportedVersions() ? CompletedTasks.TrueTask : CompletedTasks.FalseTask;
	}

	private static ResultBox<UnitValue, Tls13Result<T>> CreateDowngradeError<T>(PendingState state, IExecutionContext context)
	{
		var collector = context.RetryPolicy as EntryCollector;
		// The transcript comes from the newest collector entry, joining FirstBytes and ThirdBytes;
		// context.RetryPolicy must be an EntryCollector here.
		var last = collector.Entries.Last();
		var transcript = SegmentExtensions.Concat(last.FirstBytes, last.ThirdBytes);
		byte[] raw = transcript.ToArray();
		var serverHello = state.WriteState.GetValue();
		var clientHelloBody = state.ReadState.GetValue().Body;
		var error = new Tls13Error(Option<CipherSpec2>.Empty,
			(Option<Exception>) new DowngradeException(serverHello.LegacyVersion, clientHelloBody, (Segment<byte>) raw), true);
		var result = MonadExtensions.ToResult<T>(error);
		// The ServerHello is disposed only after its legacy version has gone into the exception
		// and the result is built.
		serverHello.Dispose();
		return ResultFactory.CreateValue<Tls13Result<T>, UnitValue>(UnitValue.Instance, result);
	}
}
