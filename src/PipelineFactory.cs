/*
 * Builds a handler that turns parsed handshake parameters into a CipherSpec2. CreateHandler
 * rejects a null reader or logger before any delegate exists, then captures both in a closure. Its
 * Execute reads the spec from the parameters' SecondBytes, logs it and returns it as an already
 * completed task.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Rebex;

internal static class PipelineFactory
{
	public static Func<Tls13Result<HandshakeParameters>, Task<Tls13Result<CipherSpec2>>> CreateHandler(SpecReader specReader, ILogSink logger)
	{
		PipelineFactory.PipelineClosure closure = new PipelineFactory.PipelineClosure();
		closure.Service = specReader;
		if (closure.Service == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(61121));
		}
		closure.Context = logger;
		if (closure.Context == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(27385));
		}
		return new Func<Tls13Result<HandshakeParameters>, Task<Tls13Result<CipherSpec2>>>(closure.Execute);
	}

	/// <summary>
	/// The debug line shows only the spec's SecondDescription and is skipped unless debug is
	/// enabled; the verbose line passes the whole spec to LogFormat without a level check.
	/// </summary>
	private static void LogSpec(ILogSink logger, CipherSpec2 spec)
	{
		if (LoggerExtensions.IsEnabled(logger, LogLevel.Debug))
		{
			LoggerExtensions.LogFormat(logger, LogLevel.Debug, StringLookup.GetString(28292), StringLookup.GetString(61172), new object[]
			{
				spec.SecondDescription()
			});
		}
		LoggerExtensions.LogFormat(logger, LogLevel.Verbose, StringLookup.GetString(28292), StringLookup.GetString(61084), new object[]
		{
			spec
		});
	}

	public static bool Matches(Tls13Result<HandshakeParameters> result, IExecutionContext context)
	{
		// An error result always matches; a value matches only when its Status is Completed and
		// its MessageType is AlertLevel.Alert.
		Func<Tls13Error, bool> onError = (Tls13Error error) => true;
		return result.Match<bool>(onError, (HandshakeParameters parameters) => parameters.Status == HandshakeStatus.Completed && parameters.MessageType == AlertLevel.Alert);
	}

	private sealed class PipelineClosure
	{
		public Task<Tls13Result<CipherSpec2>> Execute(Tls13Result<HandshakeParameters> parseResult)
		{
			HandshakeParameters parameters = parseResult.Value;
			IStreamBuffer buffer = new BinaryBuffer(parameters.SecondBytes);
			CipherSpec2 spec = this.Service.ReadSpec(buffer);
			PipelineFactory.LogSpec(this.Context, spec);
			// The spec is carried inside a Tls13Error with no exception and the flag set to true,
			// and ToResult turns that into the returned result.
			Tls13Error item = new Tls13Error((Option<CipherSpec2>)spec, Option<Exception>.Empty, true);
			return TaskExtensions2.ToTask<Tls13Result<CipherSpec2>>(MonadExtensions.ToResult<CipherSpec2>(item));
		}

		public SpecReader Service;

		public ILogSink Context;
	}
}
