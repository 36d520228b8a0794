/*
 * Holds the payload, an int completer, a cancellation token and a timeout for one transfer; the
 * private setters fix these values once the constructor has assigned them.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;

internal class TransferOptions
{
	public TransferOptions(Segment<byte> payload, TaskCompleter<int> indices, CancellationToken cancellation, TimeSpan timeout)
	{
		Payload = payload;
		Indices = indices;
		Cancellation = cancellation;
		Timeout = timeout;
	}

	public Segment<byte> Payload { get; private set; }

	public TaskCompleter<int> Indices { get; private set; }

	public CancellationToken Cancellation { get; private set; }

	public TimeSpan Timeout { get; private set; }
}
