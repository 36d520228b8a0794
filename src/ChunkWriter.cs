/*
 * Send-side transfer operation: it carries a payload envelope plus an optional cipher state,
 * exposes that state's output queue and sequence counters, forwards the envelope's status and
 * extras, and when the transfer ends wipes the current payload buffer if the flags allow it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Writes an outgoing payload and wipes it when the transfer ends.
/// </summary>
internal class ChunkWriter : TransferOperation, ITransferRequest, IVisitable
{
	private readonly Option<CipherState> m_state;

	public ChunkWriter(PayloadEnvelope request, int pieceLimit, int appendLimitMultiplier, Option<CipherState> state, TaskCompleter<int> completer, CancellationToken cancellationToken, CancellationTokenSource cancellationTokenSource, int headerId)
		: base(DelayKind.Send, request.Payload, completer, pieceLimit, appendLimitMultiplier, cancellationToken, cancellationTokenSource, headerId)
	{
		if (request == null)
			throw new ArgumentNullException(StringLookup.GetString(62641));

		Request = request;
		// A null option is replaced by Empty so the Match and Switch calls below always have an
		// option to work on.
		m_state = state ?? Option<CipherState>.Empty;
		Items = OptionExtensions.Flatten(OptionExtensions.Select(m_state, s => s.OutputQueue));
		// Without a state, fresh SequenceCounters serve as Settings.
		Settings = m_state.Match(s => s.Buffer, () => new SequenceCounters());
	}

	public AlertLevel Status
	{
		get { return Request.Status; }
	}

	public Option<object> Extras
	{
		get { return Request.Extras; }
	}

	public Option<WriteSettings> Items { get; private set; }

	public ISequencedReader Settings { get; private set; }

	public Segment<byte> Payload { get; private set; }

	public PayloadEnvelope Request { get; private set; }

	public virtual void Release()
	{
		// Disposes the cipher state only when one is present.
		m_state.Switch(s => s.Dispose(), () => { });
	}

	public virtual ChunkWriter WithPayload(Segment<byte> payload)
	{
		Payload = payload;
		return this;
	}

	protected override void OnEnd()
	{
		if (!Flags.Enabled)
			return;

		// The payload is wiped before Begin runs, while Payload still refers to the buffer.
		TlsBufferExtensions.Wipe(Payload);
		Begin();
	}

	protected override void OnBegin()
	{
		Payload = Segment<byte>.Empty;
	}

	Task IVisitable.AcceptVisitor(IAsyncStream visitor)
	{
		return visitor.HandleAsync((ITransferRequest)this);
	}

	ChunkWriter ITransferRequest.Writer
	{
		get { return this; }
	}

	int ITransferRequest.BytesWritten
	{
		// BytesWritten reports the base stream's count, not Payload's.
		get { return Stream.Count; }
	}
}
