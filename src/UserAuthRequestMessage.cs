/*
 * Builds outgoing authentication requests with leading byte 50: user name, service name, method
 * name, then method-specific bytes prepared at construction time. Each constructor, or the
 * factory, picks the method name from a lookup and serializes its own method data, and WriteTo
 * appends that data verbatim when present. The public-key constructor also signs a byte string
 * that repeats the header fields WriteTo writes, so the two layouts must stay in step.
 */
using System.IO;
using System.Text;
using Rebex.Net;
using Rebex.Security.Cryptography;

internal class UserAuthRequestMessage : SerializableBase
{
	private string userName;

	private string serviceName;

	private string methodName;

	private byte[] methodData;

	public override void WriteTo(EncodedMemoryStream writer)
	{
		SerializableBase.WriteByte2(writer, 50);
		// User name precedes service name on the wire, even though the constructors take the
		// service name first.
		SerializableBase.WriteString(writer, this.userName);
		SerializableBase.WriteString(writer, this.serviceName);
		SerializableBase.WriteString(writer, this.methodName);
		if (this.methodData != null)
		{
			SerializableBase.WriteBytes(writer, this.methodData, true);
		}
	}

	/// <summary>
	/// Used only by CreateWithAlgorithms, which fills every field itself.
	/// </summary>
	private UserAuthRequestMessage()
	{
	}

	public static UserAuthRequestMessage CreateWithAlgorithms(string serviceName, string userName, string[] mechanismOids)
	{
		UserAuthRequestMessage result = new UserAuthRequestMessage();
		result.serviceName = serviceName;
		result.userName = userName;
		result.methodName = StringLookup.GetString(21062);
		EncodedMemoryStream writer = new EncodedMemoryStream(TextEncodings.AsciiEncoding);
		// Method data is a uint32 count followed by one length-prefixed DER object identifier per
		// entry.
		SerializableBase.WriteUInt32(writer, (uint)mechanismOids.Length);
		int num = 0;
		string objectIdentifier;
		byte[] value;
		while (num < mechanismOids.Length)
		{
			objectIdentifier = mechanismOids[num];
			value = new ObjectIdentifier(objectIdentifier).GetBytes();
			// The prefix counts the two header bytes plus the body; a 9-byte encoded body gives a
			// prefix of 11, then tag 6 (the ASN.1 object identifier tag), a single length byte of
			// 9 and the nine bytes.
			SerializableBase.WriteUInt32(writer, (uint)(value.Length + 2));
			SerializableBase.WriteByte2(writer, 6);
			SerializableBase.WriteByte2(writer, (byte)value.Length);
			SerializableBase.WriteBytes(writer, value, true);
			num++;
		}
		result.methodData = writer.ToArray();
		return result;
	}

	/// <summary>
	/// Sets a default method name and no method data; the other constructors chain here and then
	/// replace the method name.
	/// </summary>
	public UserAuthRequestMessage(string serviceName, string userName)
	{
		this.serviceName = serviceName;
		this.userName = userName;
		this.methodName = StringLookup.GetString(27622);
	}

	public UserAuthRequestMessage(string serviceName, string userName, string oldPassword, Encoding currentEncoding) : this(serviceName, userName)
	{
		this.methodName = StringLookup.GetString(25626);
		EncodedMemoryStream packetWriter = new EncodedMemoryStream(currentEncoding);
		// A false flag followed by the current password.
		SerializableBase.WriteBool(packetWriter, false);
		SerializableBase.WriteString(packetWriter, oldPassword);
		this.methodData = packetWriter.ToArray();
	}

	public UserAuthRequestMessage(string serviceName, string userName, string oldPassword, string newPassword, Encoding currentEncoding) : this(serviceName, userName)
	{
		this.methodName = StringLookup.GetString(25626);
		EncodedMemoryStream packetWriter = new EncodedMemoryStream(currentEncoding);
		// A true flag followed by the old password and then the new one.
		SerializableBase.WriteBool(packetWriter, true);
		SerializableBase.WriteString(packetWriter, oldPassword);
		SerializableBase.WriteString(packetWriter, newPassword);
		this.methodData = packetWriter.ToArray();
	}

	public UserAuthRequestMessage(string serviceName, string userName, string[] submethods) : this(serviceName, userName)
	{
		this.methodName = StringLookup.GetString(21110);
		EncodedMemoryStream packetWriter = new EncodedMemoryStream(TextEncodings.AsciiEncoding);
		// An empty string precedes the submethod list.
		SerializableBase.WriteString(packetWriter, "");
		SerializableBase.WriteStrings(packetWriter, submethods);
		this.methodData = packetWriter.ToArray();
	}

	public UserAuthRequestMessage(string serviceName, string userName, byte[] sessionId, SshPrivateKey key, string keyAlg, bool withSignature, bool lowercaseSignature) : this(serviceName, userName)
	{
		this.methodName = StringLookup.GetString(21089);
		EncodedMemoryStream writer = new EncodedMemoryStream(TextEncodings.AsciiEncoding);
		// The flag tells the peer whether a signature follows the public key blob.
		SerializableBase.WriteBool(writer, withSignature);
		SerializableBase.WriteString(writer, keyAlg);
		SerializableBase.WriteBytes(writer, key.GetPublicKeyBlob(), false);
		if (withSignature)
		{
			// The signed bytes are the session identifier as a block, then byte 50, user name,
			// service name and method name in WriteTo order, then the method data written so far.
			EncodedMemoryStream packetWriter = new EncodedMemoryStream(TextEncodings.AsciiEncoding);
			SerializableBase.WriteBytes(packetWriter, sessionId, false);
			SerializableBase.WriteByte2(packetWriter, 50);
			SerializableBase.WriteString(packetWriter, this.userName);
			SerializableBase.WriteString(packetWriter, this.serviceName);
			SerializableBase.WriteString(packetWriter, this.methodName);
			((Stream)packetWriter).Write(writer.GetBuffer(), 0, (int)((Stream)writer).Length);
			byte[] dataToBeSigned = packetWriter.ToArray();
			byte[] signature = key.SignData(dataToBeSigned, keyAlg, lowercaseSignature);
			// The signature is appended only after it is computed, so it is not part of the data
			// it signs.
			SerializableBase.WriteBytes(writer, signature, false);
		}
		this.methodData = writer.ToArray();
	}
}
