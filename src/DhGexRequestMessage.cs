/*
 * Send-only message that writes byte 34 and then three bit-size bounds as uint32 values, in the
 * order minimum, preferred, maximum; the fields are readonly, so a message is fixed once built.
 */
using Rebex.Net;

internal class DhGexRequestMessage : SerializableBase
{
	private readonly int minimumBits;

	private readonly int preferredBits;

	private readonly int maximumBits;

	public override void WriteTo(EncodedMemoryStream writer)
	{
		SerializableBase.WriteByte2(writer, 34);
		SerializableBase.WriteUInt32(writer, (uint)this.minimumBits);
		SerializableBase.WriteUInt32(writer, (uint)this.preferredBits);
		SerializableBase.WriteUInt32(writer, (uint)this.maximumBits);
	}

	public DhGexRequestMessage(int minimumBits, int preferredBits, int maximumBits)
	{
		this.minimumBits = minimumBits;
		this.preferredBits = preferredBits;
		this.maximumBits = maximumBits;
	}
}
