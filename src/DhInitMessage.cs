/*
 * Send-only message that writes byte 30 followed by one int value cast to uint32.
 */
using Rebex.Net;

internal class DhInitMessage : SerializableBase
{
	private readonly int value;

	public override void WriteTo(EncodedMemoryStream writer)
	{
		SerializableBase.WriteByte2(writer, 30);
		SerializableBase.WriteUInt32(writer, (uint)this.value);
	}

	public DhInitMessage(int value)
	{
		this.value = value;
	}
}
