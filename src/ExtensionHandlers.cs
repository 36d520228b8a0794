using System;
using System.Threading.Tasks;

internal static class ExtensionHandlers
{
	public static Func<Tls13Result<HandshakeParameters>, Task<Tls13Result<Segment<byte>>>> CreateLogHandler(ILogSink logger)
	{
		if (logger == null)
			throw new ArgumentNullException(StringLookup.GetString(27385));

		// The handler ignores its input. It logs one debug line and always completes with an empty
		// segment.
		return parameters =>
		{
			logger.Write(Rebex.LogLevel.Debug, StringLookup.GetString(28292), StringLookup.GetString(58660));
			return TaskExtensions2.ToTask(MonadExtensions.Wrap(Segment<byte>.Empty));
		};
	}

	public static bool MatchesAlert(Tls13Result<HandshakeParameters> result, IExecutionContext context)
	{
		// True only for a present value whose status is Completed and whose message type is
		// ChangeCipherSpec.
		return result.HasValue
			&& result.Value.Status == HandshakeStatus.Completed
			&& result.Value.MessageType == AlertLevel.ChangeCipherSpec;
	}
}
