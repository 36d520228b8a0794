/*
 * Builds or parses a channel-open request with leading byte 90. It holds a type string, sender
 * channel, initial window and maximum packet size, and two of the three supported types add four
 * extra fields held in channelData. The build constructor takes its numbers from a ChannelSession
 * and picks the type and extras from its ParentHost, while the parse constructor picks the extras
 * from the type string. WriteTo emits everything in the same order the parser reads it.
 */
using System;
using System.Text;
using Rebex.Net;

internal class ChannelOpenRequestMessage : SerializableBase
{
	public const string SessionChannelType = "session";

	public const string DirectTcpIpChannelType = "direct-tcpip";

	public const string ForwardedTcpIpChannelType = "forwarded-tcpip";

	private string channelType;

	private uint senderChannel;

	private uint initialWindowSize;

	private uint maximumPacketSize;

	/// <summary>
	/// Null for the session type; otherwise four entries in wire order: string, uint, string, uint.
	/// </summary>
	private object[] channelData;

	public string ChannelType
	{
		get
		{
			return this.channelType;
		}
	}

	public uint SenderChannel
	{
		get
		{
			return this.senderChannel;
		}
	}

	public uint InitialWindowSize
	{
		get
		{
			return this.initialWindowSize;
		}
	}

	public uint MaximumPacketSize
	{
		get
		{
			return this.maximumPacketSize;
		}
	}

	public object[] ChannelData
	{
		get
		{
			return this.channelData;
		}
	}

	public override void WriteTo(EncodedMemoryStream writer)
	{
		SerializableBase.WriteByte2(writer, 90);
		SerializableBase.WriteString(writer, this.channelType);
		SerializableBase.WriteUInt32(writer, this.senderChannel);
		SerializableBase.WriteUInt32(writer, this.initialWindowSize);
		SerializableBase.WriteUInt32(writer, this.maximumPacketSize);
		SerializableBase.WriteObjects(writer, this.channelData);
	}

	public ChannelOpenRequestMessage(byte[] buffer, int offset, int length, Encoding currentEncoding)
	{
		DataReader packetReader = new DataReader(buffer, offset, length, currentEncoding);
		byte b = packetReader.ReadByte();
		if (b != 90)
		{
			throw new SshException(SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(22150), new object[] { b }));
		}
		this.channelType = packetReader.ReadString();
		this.senderChannel = packetReader.ReadUInt32();
		this.initialWindowSize = packetReader.ReadUInt32();
		this.maximumPacketSize = packetReader.ReadUInt32();
		string text;
		// A null type falls through to the NotSupportedException below, as does any type not
		// matched here.
		if ((text = this.channelType) != null)
		{
			// This is the same lookup the build constructor uses for Session, which carries no
			// extra fields, so channelData stays null.
			if (text == StringLookup.GetString(21044))
			{
				return;
			}
			// These match the lookups used for ForwardedTcpip and DirectTcpip, and both types
			// share the same four-field layout.
			if (text == StringLookup.GetString(21036) || text == StringLookup.GetString(21212))
			{
				this.channelData = new object[4];
				this.channelData[0] = packetReader.ReadString();
				this.channelData[1] = packetReader.ReadUInt32();
				this.channelData[2] = packetReader.ReadString();
				this.channelData[3] = packetReader.ReadUInt32();
				return;
			}
		}
		throw new NotSupportedException();
	}

	public ChannelOpenRequestMessage(ChannelSession session, int packetSize, object[] additionalData)
	{
		// Example: with MaxPacketSize 32768 and packetSize 65536, packetSize becomes 32768; if
		// LocalWindow is 16384, the advertised maximum packet size below ends up as 16384.
		packetSize = Math.Min(session.MaxPacketSize, packetSize);
		switch (session.ParentHost)
		{
		case SshChannelType.Session:
			this.channelType = StringLookup.GetString(21044);
			// Session requests accept no extras, so any additionalData entry is rejected.
			if (additionalData.Length != 0)
			{
				throw new NotSupportedException();
			}
			break;
		case SshChannelType.DirectTcpip:
			this.channelType = StringLookup.GetString(21212);
			this.channelData = new object[4];
			// additionalData[0] must be a string and additionalData[1] a boxed int; the double
			// cast unboxes to int and then converts, so a boxed uint or long throws
			// InvalidCastException.
			this.channelData[0] = (string)additionalData[0];
			this.channelData[1] = (uint)(int)additionalData[1];
			// The last two extras are fixed: a lookup string and zero.
			this.channelData[2] = StringLookup.GetString(21199);
			this.channelData[3] = 0u;
			break;
		case SshChannelType.ForwardedTcpip:
			this.channelType = StringLookup.GetString(21036);
			this.channelData = new object[4];
			this.channelData[0] = (string)additionalData[0];
			this.channelData[1] = (uint)(int)additionalData[1];
			this.channelData[2] = StringLookup.GetString(21199);
			this.channelData[3] = 0u;
			break;
		default:
			throw new NotSupportedException();
		}
		this.senderChannel = session.LocalChannelId;
		this.initialWindowSize = (uint)session.LocalWindow;
		// The maximum packet size never exceeds the initial window; both are widened to long so
		// the uint and int values compare directly.
		this.maximumPacketSize = (uint)Math.Min((long)this.initialWindowSize, (long)packetSize);
	}
}
