/*
 * Builds or parses a global request with leading byte 80. Outgoing requests are restricted to two
 * named kinds, each carrying a string and an int converted to uint32. Incoming ones are parsed
 * only as far as the name and the want-reply flag.
 */
using System;
using System.Text;
using Rebex.Net;

internal class GlobalRequestMessage : SerializableBase
{
	public const string TcpForwardRequest = "tcpip-forward";

	public const string CancelTcpForwardRequest = "cancel-tcpip-forward";

	private string requestName;

	private bool wantReply;

	private object[] requestData;

	public object[] RequestData
	{
		get
		{
			return this.requestData;
		}
	}

	public override void WriteTo(EncodedMemoryStream writer)
	{
		SerializableBase.WriteByte2(writer, 80);
		SerializableBase.WriteString(writer, this.requestName);
		SerializableBase.WriteBool(writer, this.wantReply);
		SerializableBase.WriteObjects(writer, this.requestData);
	}

	public bool WantReply
	{
		get
		{
			return this.wantReply;
		}
	}

	public GlobalRequestMessage(byte[] buffer, int offset, int length, Encoding currentEncoding)
	{
		DataReader packetReader = new DataReader(buffer, offset, length, currentEncoding);
		byte b = packetReader.ReadByte();
		if (b != 80)
		{
			throw new SshException(SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(22150), new object[] { b }));
		}
		this.requestName = packetReader.ReadString();
		// Any request-specific data after the flag is left unread, so RequestData stays null on
		// parsed messages.
		this.wantReply = packetReader.ReadBool();
	}

	public GlobalRequestMessage(string name, bool wantReply, params object[] additionalData)
	{
		this.requestName = name;
		this.wantReply = wantReply;
		// A null name, or one matching neither lookup, throws NotSupportedException before
		// additionalData is touched.
		if (name == null || (name != StringLookup.GetString(21015) && name != StringLookup.GetString(21001)))
		{
			throw new NotSupportedException();
		}
		this.requestData = new object[2];
		// additionalData[1] must be a boxed int; a boxed uint or long fails the unboxing cast.
		this.requestData[0] = (string)additionalData[0];
		this.requestData[1] = (uint)(int)additionalData[1];
	}
}
