/// <summary>
/// Holds the content type, version and body length from one record header. The setters are private,
/// so the values are fixed at construction. DecodeCore builds it from the header bytes or takes one
/// back when resuming a partial body.
/// </summary>
internal class RecordHeader
{
	private AlertLevel contentType;

	private NamedGroup version;

	private ushort length;

	public AlertLevel ContentType
	{
		get
		{
			return this.contentType;
		}
		private set
		{
			this.contentType = value;
		}
	}

	public NamedGroup Version
	{
		get
		{
			return this.version;
		}
		private set
		{
			this.version = value;
		}
	}

	public ushort Length
	{
		get
		{
			return this.length;
		}
		private set
		{
			this.length = value;
		}
	}

	public RecordHeader(AlertLevel contentType, NamedGroup version, ushort length)
	{
		this.ContentType = contentType;
		this.Version = version;
		this.Length = length;
	}
}
