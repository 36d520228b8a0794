/*
 * Parses a packet with leading byte 31 into two byte blocks, a host key followed by a signature;
 * the getters return the stored arrays themselves.
 */
using System.Text;
using Rebex.Net;

internal class DhReplyMessage : SerializableBase
{
	private readonly byte[] hostKey;

	private readonly byte[] signature;

	public byte[] GetHostKey()
	{
		return this.hostKey;
	}

	public byte[] GetSignature()
	{
		return this.signature;
	}

	public DhReplyMessage(byte[] buffer, int offset, int length, Encoding currentEncoding)
	{
		DataReader packetReader = new DataReader(buffer, offset, length, currentEncoding);
		byte b = packetReader.ReadByte();
		if (b != 31)
		{
			throw new SshException(SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(22150), new object[] { b }));
		}
		this.hostKey = packetReader.ReadSmallBytes();
		this.signature = packetReader.ReadSmallBytes();
	}
}
