/*
 * A read transfer: both constructors pass DelayKind.Read, the buffer, the counts and the
 * cancellation source to TransferOperation, and the second also passes a completer and a token.
 * Through ITransfer it reports handshake content, no data, no continuation and asynchronous
 * handling.
 */
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

internal class ReadOperation : TransferOperation, ITransfer, IVisitable
{
	public ReadOperation(Segment<byte> item, int maxCmds, int cmds, CancellationTokenSource cancellationSource) : base(DelayKind.Read, item, maxCmds, cmds, cancellationSource)
	{
	}

	public ReadOperation(Segment<byte> item, TaskCompleter<int> indices, int maxCmds, int cmds, CancellationToken cancellationToken, CancellationTokenSource cancellationSource) : base(DelayKind.Read, item, indices, maxCmds, cmds, cancellationToken, cancellationSource)
	{
	}

	Task IVisitable.AcceptVisitor(IAsyncStream stream)
	{
		// The cast makes the stream use its ITransfer overload of HandleAsync.
		return stream.HandleAsync((ITransfer)this);
	}

	TransferOperation ITransfer.Operation
	{
		get
		{
			return this;
		}
	}

	AlertLevel ITransfer.ContentType
	{
		get
		{
			return AlertLevel.Handshake;
		}
	}

	public Option<EntryCollector> Continuation
	{
		get
		{
			return Option<EntryCollector>.Empty;
		}
	}

	public bool IsSynchronous
	{
		get
		{
			return false;
		}
	}

	Segment<byte> ITransfer.Data
	{
		get
		{
			// Empty whatever segment was passed to the constructor.
			return Segment<byte>.Empty;
		}
	}
}
