/*
 * Round-trips a reply with leading byte 81 whose optional data depends on a mode known only from
 * the request it answers.
 */
using System.Text;
using Rebex.Net;

internal class RequestSuccessMessage : SerializableBase
{
	private object[] responseData;

	public object[] ResponseData
	{
		get
		{
			return this.responseData;
		}
	}

	public override void WriteTo(EncodedMemoryStream writer)
	{
		SerializableBase.WriteByte2(writer, 81);
		SerializableBase.WriteObjects(writer, this.responseData);
	}

	/// <summary>
	/// Builds an outgoing reply with no data, so responseData stays null.
	/// </summary>
	public RequestSuccessMessage()
	{
	}

	public RequestSuccessMessage(byte[] buffer, int offset, int length, Encoding currentEncoding, GlobalRequestReplyMode mode)
	{
		DataReader packetReader = new DataReader(buffer, offset, length, currentEncoding);
		byte b = packetReader.ReadByte();
		if (b != 81)
		{
			throw new SshException(SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(22150), new object[] { b }));
		}
		// With PortInReply a single uint32 is read; any other mode yields an empty array without
		// reading further.
		this.responseData = mode == GlobalRequestReplyMode.PortInReply ? new object[] { packetReader.ReadUInt32() } : new object[0];
	}
}
