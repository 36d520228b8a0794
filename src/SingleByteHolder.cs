/// <summary>
/// Holds a byte set to 1 and a one-byte buffer built from it. The buffer's byte is copied once, so
/// later changes to Value don't alter it.
/// </summary>
internal class SingleByteHolder
{
	public const int InitialValue = 1;

	public static readonly SingleByteHolder Instance = new SingleByteHolder();

	public SingleByteHolder()
	{
		Value = 1;
		byte[] value = new byte[1];
		value[0] = Value;
		Buffer = (Segment<byte>) value;
	}

	public byte Value { get; set; }

	public Segment<byte> Buffer { get; }
}
