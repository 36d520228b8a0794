/*
 * Parses a key-exchange reply into three byte blocks read in order: host key, exchange value,
 * signature. The protected constructor takes the expected packet type, so a subclass can reuse the
 * layout under another type. The public constructor expects SSH_MSG_KEXDH_REPLY.
 */
using System.Text;
using Rebex.Net;
using Rebex.Net.Protocols.Ssh.Packets;

internal class KeyExchangeReplyMessage2 : SerializableBase
{
	private byte[] hostKey;

	private byte[] exchangeValue;

	private byte[] signature;

	public byte[] GetExchangeValue()
	{
		return this.exchangeValue;
	}

	public byte[] GetSignature()
	{
		return this.signature;
	}

	public byte[] GetHostKey()
	{
		return this.hostKey;
	}

	protected KeyExchangeReplyMessage2(byte[] buffer, int offset, int length, SshPacketType packetType, Encoding currentEncoding)
	{
		DataReader packetReader = new DataReader(buffer, offset, length, currentEncoding);
		byte b = packetReader.ReadByte();
		// A leading byte other than the expected type raises SshException with ProtocolError.
		if (b != (byte)packetType)
		{
			throw new SshException(SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(22150), new object[] { b }));
		}
		this.hostKey = packetReader.ReadSmallBytes();
		this.exchangeValue = packetReader.ReadSmallBytes();
		this.signature = packetReader.ReadSmallBytes();
	}

	public KeyExchangeReplyMessage2(byte[] buffer, int offset, int length, Encoding currentEncoding) : this(buffer, offset, length, SshPacketType.SSH_MSG_KEXDH_REPLY, currentEncoding)
	{
	}
}
