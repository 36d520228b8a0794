/// <summary>
/// Wraps a byte segment as an application-data record. Its content type is always ApplicationData,
/// its version is always NamedGroup.Tls12, and its length comes from the payload count. Equality
/// and hashing compare only the payload, because the other properties are constants. The
/// constructor throws ArgumentNullException for a segment built from a null array.
/// </summary>
internal struct ApplicationDataRecord : System.IEquatable<ApplicationDataRecord>
{
	[FieldOnly]
	private Segment<byte> payload;

	public AlertLevel RecordContentType
	{
		get
		{
			return AlertLevel.ApplicationData;
		}
	}

	public NamedGroup RecordVersion
	{
		get
		{
			return NamedGroup.Tls12;
		}
	}

	public ushort RecordLength
	{
		get
		{
			return (ushort)this.RecordPayload.Count;
		}
	}

	public Segment<byte> RecordPayload
	{
		get
		{
			return this.payload;
		}
	}

	public ApplicationDataRecord(Segment<byte> payload)
	{
		this = default(ApplicationDataRecord);
		if (payload == (Segment<byte>)(byte[])null)
		{
			throw new System.ArgumentNullException(StringLookup.GetString(56758));
		}
		this.payload = payload;
	}

	public bool Equals(ApplicationDataRecord other)
	{
		return this.RecordPayload.Equals(other.RecordPayload);
	}

	public override bool Equals(object obj)
	{
		if (object.ReferenceEquals(null, obj))
		{
			return false;
		}
		if (obj is ApplicationDataRecord)
		{
			return this.Equals((ApplicationDataRecord)obj);
		}
		return false;
	}

	public override int GetHashCode()
	{
		return this.RecordPayload.GetHashCode();
	}
}
