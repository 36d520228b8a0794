/*
 * Carries a channel request with leading byte 98: recipient channel, type string, want-reply flag
 * and type-specific data. The build constructor serializes its params into requestData up front.
 * The parse constructor keeps the tail as raw bytes, which DispatchTo decodes into a
 * ChannelRequestInfo once the type is known.
 */
using System;
using System.Text;
using Rebex.Net;

internal class ChannelRequestMessage : SerializableBase
{
	private uint recipientChannel;

	private string requestType;

	private byte[] requestData;

	private bool wantReply;

	public string RequestType
	{
		get
		{
			return this.requestType;
		}
	}

	/// <summary>
	/// Parses requestData as ASCII regardless of the encoding the packet was read with, then hands
	/// the result to one of two setters; a null or unrecognized type does nothing.
	/// </summary>
	public void DispatchTo(ChannelRequestInfo info)
	{
		DataReader packetReader = new DataReader(this.requestData, 0, this.requestData.Length, TextEncodings.AsciiEncoding);
		string type = this.requestType;
		if (type == null)
		{
			return;
		}
		if (type == StringLookup.GetString(21191))
		{
			// The data for this type is a single uint32.
			uint value = packetReader.ReadUInt32();
			info.SetSequenceNumber(value);
			return;
		}
		if (type == StringLookup.GetString(21243))
		{
			// The data for this type is a string, a bool and a second string, read in that order
			// and passed to SetPrompt in the same order.
			string value2 = packetReader.ReadString();
			bool value3 = packetReader.ReadBool();
			string value4 = packetReader.ReadString();
			info.SetPrompt(value2, value3, value4);
		}
	}

	public override void WriteTo(EncodedMemoryStream writer)
	{
		SerializableBase.WriteByte2(writer, 98);
		SerializableBase.WriteUInt32(writer, this.recipientChannel);
		SerializableBase.WriteString(writer, this.requestType);
		SerializableBase.WriteBool(writer, this.wantReply);
		// No type-specific bytes are appended when the build constructor got no params.
		if (this.requestData != null)
		{
			SerializableBase.WriteBytes(writer, this.requestData, true);
		}
	}

	public ChannelRequestMessage(uint recipientChannel, string requestType, bool wantReply, Encoding encoding, params object[] requestData)
	{
		this.recipientChannel = recipientChannel;
		this.requestType = requestType;
		this.wantReply = wantReply;
		// Each param becomes one field in order: a string through WriteString, a uint as four
		// bytes; any other type, including a boxed int such as 5 instead of 5u, throws
		// NotSupportedException.
		if (requestData != null && requestData.Length > 0)
		{
			EncodedMemoryStream packetWriter = new EncodedMemoryStream(encoding);
			int num = 0;
			while (num < requestData.Length)
			{
				object obj = requestData[num];
				if (obj is string)
				{
					SerializableBase.WriteString(packetWriter, (string)obj);
				}
				else if (obj is uint)
				{
					SerializableBase.WriteUInt32(packetWriter, (uint)obj);
				}
				else
				{
					throw new NotSupportedException();
				}
				num++;
			}
			this.requestData = packetWriter.ToArray();
		}
	}

	public ChannelRequestMessage(byte[] buffer, int offset, int length, Encoding currentEncoding)
	{
		DataReader packetReader = new DataReader(buffer, offset, length, currentEncoding);
		byte b = packetReader.ReadByte();
		if (b != 98)
		{
			throw new SshException(SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(22150), new object[] { b }));
		}
		this.recipientChannel = packetReader.ReadUInt32();
		this.requestType = packetReader.ReadString();
		this.wantReply = packetReader.ReadBool();
		// Everything after the flag is kept undecoded, since its layout depends on the request
		// type.
		this.requestData = packetReader.ReadRemainingBytes();
	}
}
