/*
 * Parses a packet whose leading byte must be 60 and whose body is one byte block holding an
 * encoded object identifier, decoded with ObjectIdentifier.DecodeFrom.
 */
using System.Text;
using Rebex.Net;
using Rebex.Security.Cryptography;

internal class ObjectIdentifierMessage : SerializableBase
{
	private ObjectIdentifier identifier;

	public ObjectIdentifier Identifier
	{
		get
		{
			return this.identifier;
		}
	}

	public ObjectIdentifierMessage(byte[] buffer, int offset, int length, Encoding currentEncoding)
	{
		DataReader packetReader = new DataReader(buffer, offset, length, currentEncoding);
		byte b = packetReader.ReadByte();
		if (b != 60)
		{
			throw new SshException(SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(22150), new object[] { b }));
		}
		byte[] ber = packetReader.ReadSmallBytes();
		this.identifier = ObjectIdentifier.DecodeFrom(ber);
	}
}
