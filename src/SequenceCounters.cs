/// <summary>
/// Keeps separate 64-bit read and write counters that start at zero. Each Next method increments
/// one counter and returns the new value, and SequenceNumber reports the write counter. At
/// ulong.MaxValue the Next methods throw AlertException instead of wrapping, so no value repeats.
/// </summary>
internal class SequenceCounters : ISequencedWriter, ISequenced, ISequencedReader, ISequencedBase
{
	private ulong readSequence;

	private ulong writeSequence;

	public ulong ReadSequence
	{
		get
		{
			return this.readSequence;
		}
	}

	public ulong SequenceNumber
	{
		get
		{
			return this.writeSequence;
		}
	}

	public SequenceCounters()
	{
		this.readSequence = 0uL;
		this.writeSequence = 0uL;
	}

	public ulong NextReadSequence()
	{
		if (this.readSequence == ulong.MaxValue)
		{
			throw new AlertException(StringLookup.GetString(56773));
		}
		this.readSequence = this.readSequence + 1uL;
		return this.readSequence;
	}

	public ulong NextWriteSequence()
	{
		if (this.writeSequence == ulong.MaxValue)
		{
			throw new AlertException(StringLookup.GetString(56773));
		}
		this.writeSequence = this.writeSequence + 1uL;
		return this.writeSequence;
	}

	public override string ToString()
	{
		string format = StringLookup.GetString(56804);
		object[] args = new object[2];
		args[0] = this.ReadSequence;
		args[1] = this.SequenceNumber;
		return StringUtilities.Format(format, args);
	}
}
