using System;
using System.Threading.Tasks;

/// <summary>
/// Splits decoded records between two rules: whole handshake records go through the chained rule,
/// everything else (errors, partial records, application data, alerts, change-cipher-spec) through
/// the default rule. The two filters are exact opposites, so every result takes one path only.
/// </summary>
internal static class HandshakeRules
{
	private static Func<Tls13Result<HandshakeParameters>, Task<Tls13Result<HandshakeParameters>>> defaultProcessor;

	/// <summary>
	/// A handshake record is marked complete, so the collector keeps its buffer while the handshake
	/// reader still uses it. The record becomes the rule's state and is passed on unchanged.
	/// </summary>
	public static Func<Tls13Result<HandshakeParameters>, HandshakeParameters, Task<ResultBox<HandshakeParameters, Tls13Result<HandshakeParameters>>>> CreateChainedRule(Func<Task> handshakeTask)
	{
		return (result, state) =>
		{
			HandshakeParameters next = state;
			if (result.HasValue)
				next = result.Value.Complete();

			return TaskExtensions2.ToTask(ResultFactory.CreateValue<Tls13Result<HandshakeParameters>, HandshakeParameters>(next, result));
		};
	}

	public static Func<Tls13Result<HandshakeParameters>, Task<Tls13Result<HandshakeParameters>>> GetDefaultProcessor()
	{
		if (defaultProcessor == null)
			defaultProcessor = new Func<Tls13Result<HandshakeParameters>, Task<Tls13Result<HandshakeParameters>>>(PassThrough);

		return defaultProcessor;
	}

	/// <summary>
	/// True only for a whole record of the handshake content type; errors never match.
	/// </summary>
	public static bool HasHandshakeRecord(Tls13Result<HandshakeParameters> result, IExecutionContext context)
	{
		return result.HasValue
			&& result.Value.Status == HandshakeStatus.Completed
			&& result.Value.MessageType == AlertLevel.Handshake;
	}

	/// <summary>
	/// Takes whatever the handshake filter leaves.
	/// </summary>
	public static bool HasAlertRecord(Tls13Result<HandshakeParameters> result, IExecutionContext context)
	{
		return !HasHandshakeRecord(result, context);
	}

	private static Task<Tls13Result<HandshakeParameters>> PassThrough(Tls13Result<HandshakeParameters> result)
	{
		return TaskExtensions2.ToTask(result);
	}
}
