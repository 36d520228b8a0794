/*
 * Send-only message that writes byte 94, the remote channel number and a slice of a caller buffer.
 */
using Rebex.Net;

internal class ChannelDataMessage : SerializableBase
{
	private uint remoteChannel;

	private byte[] buffer;

	/// <summary>
	/// offset and length select the slice of buffer that is written; the buffer is held by
	/// reference, so its contents at WriteTo time are what gets sent.
	/// </summary>
	private int offset;

	private int length;

	public override void WriteTo(EncodedMemoryStream writer)
	{
		SerializableBase.WriteByte2(writer, 94);
		SerializableBase.WriteUInt32(writer, this.remoteChannel);
		SerializableBase.WriteSegment(writer, this.buffer, this.offset, this.length, false);
	}

	public ChannelDataMessage(uint remoteChannel, byte[] buffer, int offset, int length)
	{
		this.remoteChannel = remoteChannel;
		this.buffer = buffer;
		this.offset = offset;
		this.length = length;
	}
}
