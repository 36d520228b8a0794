/*
 * Builds a per-chunk handler that logs what a ChunkWriter carries and then passes the writer on.
 * CreateRequestHandler checks the logger and captures it in a closure. Invoke takes the writer
 * from context.RetryPolicy, logs it through LogChunk, and returns a completed ResultBox holding
 * UnitValue and the writer wrapped as a Tls13Result value.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Rebex;

internal static class ResponseHandlers
{
	public static Func<int, UnitValue, IExecutionContext, Task<ResultBox<UnitValue, Tls13Result<IVisitable>>>> CreateRequestHandler(ILogSink logger)
	{
		ResponseHandlers.ResponseClosure closure = new ResponseHandlers.ResponseClosure();
		closure.Logger = logger;
		if (closure.Logger == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(27385));
		}
		return new Func<int, UnitValue, IExecutionContext, Task<ResultBox<UnitValue, Tls13Result<IVisitable>>>>(closure.Invoke);
	}

	private static void LogChunk(ILogSink logger, ChunkWriter writer)
	{
		AlertLevel status = writer.Status;
		// The status picks the message: ChangeCipherSpec logs a fixed line, Alert expects a
		// CipherSpec2 in Extras, Handshake expects a HandshakeMessage2, and any other status logs
		// nothing.
		switch (status)
		{
		case AlertLevel.ChangeCipherSpec:
			logger.Write(LogLevel.Debug, StringLookup.GetString(28292), StringLookup.GetString(61070));
			return;
		case AlertLevel.Alert:
		{
			// ValueOr(null) followed by the as-cast turns both an empty Extras and a value of
			// another type into null, which logs a fixed fallback line instead of a description.
			CipherSpec2 spec = writer.Extras.ValueOr(null) as CipherSpec2;
			if (spec == null)
			{
				logger.Write(LogLevel.Debug, StringLookup.GetString(28292), StringLookup.GetString(61268));
				return;
			}
			if (LoggerExtensions.IsEnabled(logger, LogLevel.Debug))
			{
				LoggerExtensions.LogFormat(logger, LogLevel.Debug, StringLookup.GetString(28292), StringLookup.GetString(61096), new object[]
				{
					spec.SecondDescription()
				});
			}
			return;
		}
		case AlertLevel.Handshake:
		{
			HandshakeMessage2 message = writer.Extras.ValueOr(null) as HandshakeMessage2;
			if (message == null)
			{
				logger.Write(LogLevel.Debug, StringLookup.GetString(28292), StringLookup.GetString(61215));
				return;
			}
			if (LoggerExtensions.IsEnabled(logger, LogLevel.Debug))
			{
				LoggerExtensions.LogFormat(logger, LogLevel.Debug, StringLookup.GetString(28292), StringLookup.GetString(61310), new object[]
				{
					message.GetDescription()
				});
			}
			return;
		}
		default:
			return;
		}
	}

	private sealed class ResponseClosure
	{
		public Task<ResultBox<UnitValue, Tls13Result<IVisitable>>> Invoke(int index, UnitValue unit, IExecutionContext context)
		{
			// The index and unit arguments are not used; the writer comes only from the execution
			// context.
			ChunkWriter writer = context.RetryPolicy as ChunkWriter;
			ResponseHandlers.LogChunk(this.Logger, writer);
			return TaskExtensions2.ToTask<ResultBox<UnitValue, Tls13Result<IVisitable>>>(ResultFactory.CreateValue<Tls13Result<IVisitable>, UnitValue>(UnitValue.Instance, MonadExtensions.Wrap<IVisitable>(writer)));
		}

		public ILogSink Logger;
	}
}
