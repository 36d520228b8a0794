/// <summary>
/// Pairs encoded record bytes with the count of records that RecordEncoder wrote to produce them.
/// </summary>
internal struct RecordBytes
{
	[FieldOnly]
	private Segment<byte> bytes;

	[FieldOnly]
	private ulong sequence;

	public Segment<byte> Bytes
	{
		get
		{
			return this.bytes;
		}
	}

	public ulong Sequence
	{
		get
		{
			return this.sequence;
		}
	}

	public RecordBytes(Segment<byte> bytes, ulong sequence)
	{
		this.bytes = bytes;
		this.sequence = sequence;
	}
}
