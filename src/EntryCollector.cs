using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Collects the received record entries of a transfer and releases their buffers when the transfer ends.
/// </summary>
internal class EntryCollector : TransferOperation, ITransfer, IVisitable
{
	private readonly List<HandshakeParameters> m_entries;
	private readonly Option<EntryCollector> m_self;

	public EntryCollector(Segment<byte> payload, int pieceLimit, int appendLimitMultiplier, Option<CipherState> state, TaskCompleter<int> completer, CancellationToken cancellationToken, CancellationTokenSource cancellationTokenSource, int headerId)
		: base(DelayKind.Receive, payload, completer, pieceLimit, appendLimitMultiplier, cancellationToken, cancellationTokenSource, headerId)
	{
		// A null option is treated as empty, so Roots becomes empty and Context gets fresh
		// SequenceCounters.
		state = state ?? Option<CipherState>.Empty;
		Roots = OptionExtensions.Flatten(OptionExtensions.Select(state, s => s.InputQueue));
		Context = state.Match(s => s.Buffer, () => new SequenceCounters());
		m_entries = new List<HandshakeParameters>();
		Limit = null;
		// Cached once so Collector hands out the same option each time.
		m_self = (Option<EntryCollector>)this;
	}

	public Option<IPayloadHandler> Roots { get; private set; }

	public ISequencedWriter Context { get; private set; }

	public int? Limit { get; set; }

	public IEnumerable<HandshakeParameters> Entries
	{
		get { return m_entries; }
	}

	public int Count
	{
		get { return m_entries.Count; }
	}

	/// <summary>
	/// Gets a value indicating whether there is at least one entry and all entries are finished.
	/// </summary>
	public bool AllCompleted
	{
		get
		{
			// An empty collector counts as not completed, so IsDone stays false until an entry
			// arrives.
			if (m_entries.Count != 0)
				return m_entries.All(e => e.Status == HandshakeStatus.PartialBody);

			return false;
		}
	}

	/// <summary>
	/// Gets a value indicating whether any entry holds data.
	/// </summary>
	public bool HasData
	{
		get { return m_entries.Any(e => e.ThirdBytes.Count > 0 || e.FirstBytes.Count > 0); }
	}

	public Segment<byte> Data
	{
		get
		{
			// Last() throws on an empty collector, so the null check below is never reached for
			// that case.
			var last = m_entries.Last();
			if (last.MessageType != AlertLevel.ApplicationData)
				return Segment<byte>.Empty;

			if (last == null || last.Status == HandshakeStatus.PartialBody)
				return Segment<byte>.Empty;

			return last.SecondBytes;
		}
	}

	public void AddEntry(HandshakeParameters entry)
	{
		m_entries.Add(entry);
	}

	/// <summary>
	/// Returns the limit when it is set to a positive value; otherwise, the provided value.
	/// </summary>
	public int ComputeOffset(int value)
	{
		var limit = Limit;
		if (limit.HasValue && limit.Value > 0)
			return limit.Value;

		return value;
	}

	protected override void OnBegin()
	{
		m_entries.Clear();
	}

	protected override void OnEnd()
	{
		// When the feature flag is off, entries and their buffers stay as they are and Begin is
		// not called.
		if (!Flags.Enabled)
			return;

		try
		{
			int count = Count;
			// Nothing is released when every entry is finished; an empty collector does nothing
			// either.
			if (AllCompleted)
				return;

			if (count == 0)
				return;

			var first = Entries.First();
			// With a single entry, an incomplete one has its first buffer wiped and a complete one
			// is left untouched.
			if (count == 1)
			{
				if (first.IsComplete)
					return;

				TlsBufferExtensions.Wipe(first.FirstBytes);
				return;
			}

			var last = Entries.Last();
			if (!last.IsComplete)
			{
				// If the last entry is incomplete, every entry's first buffer is wiped rather than
				// returned to the pool.
				TlsBufferExtensions.WipeAll(Entries.Select(e => e.FirstBytes));
				return;
			}

			// When the last entry is complete, only segments not shared with a complete entry go
			// back to the shared pool; a segment also referenced by a complete entry stays in use.
			var kept = Entries.Where(e => e.IsComplete).SelectMany(e => TlsBufferExtensions.SegmentsOf(e.FirstBytes));
			var released = Entries.SelectMany(e => TlsBufferExtensions.SegmentsOf(e.FirstBytes)).Except(kept);
			SequenceExtensions.ForEach(released, new Action<byte[]>(ObjectPool<byte>.Shared.Return));
		}
		finally
		{
			// Runs even on early return or exception, so OnBegin clears the entry list for the
			// next transfer.
			Begin();
		}
	}

	Task IVisitable.AcceptVisitor(IAsyncStream visitor)
	{
		return visitor.HandleAsync((ITransfer)this);
	}

	TransferOperation ITransfer.Operation
	{
		get { return this; }
	}

	AlertLevel ITransfer.ContentType
	{
		get
		{
			// Falls back to the default AlertLevel when no entry has been added.
			var last = m_entries.LastOrDefault();
			if (last != null)
				return last.MessageType;

			return default(AlertLevel);
		}
	}

	public Option<EntryCollector> Collector
	{
		get { return m_self; }
	}

	public bool IsDone
	{
		get { return AllCompleted; }
	}
}
