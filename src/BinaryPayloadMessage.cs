/*
 * Send-only message that writes byte 66 followed by the caller's payload bytes; the array is
 * stored as passed.
 */
using Rebex.Net;

internal class BinaryPayloadMessage : SerializableBase
{
	private byte[] payload;

	public override void WriteTo(EncodedMemoryStream writer)
	{
		SerializableBase.WriteByte2(writer, 66);
		SerializableBase.WriteBytes(writer, this.payload, false);
	}

	public byte[] Payload
	{
		get
		{
			return this.payload;
		}
	}

	public BinaryPayloadMessage(byte[] payload)
	{
		this.payload = payload;
	}
}
