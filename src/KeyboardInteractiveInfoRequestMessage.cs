/*
 * Parses a packet with leading byte 60 into a name, an instruction, a language tag and a list of
 * prompts, each paired with an echo flag; prompts and echo are parallel arrays of equal length.
 */
using System;
using System.Text;
using Rebex.Net;

internal class KeyboardInteractiveInfoRequestMessage : SerializableBase
{
	private string name;

	private string instruction;

	private string languageTag;

	private string[] prompts;

	private bool[] echo;

	public string Name
	{
		get
		{
			return this.name;
		}
	}

	public string Instruction
	{
		get
		{
			return this.instruction;
		}
	}

	public string[] Prompts
	{
		get
		{
			return this.prompts;
		}
	}

	public bool[] Echo
	{
		get
		{
			return this.echo;
		}
	}

	public KeyboardInteractiveInfoRequestMessage(byte[] buffer, int offset, int length, Encoding currentEncoding)
	{
		DataReader packetReader = new DataReader(buffer, offset, length, currentEncoding);
		byte b = packetReader.ReadByte();
		if (b != 60)
		{
			throw new SshException(SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(22150), new object[] { b }));
		}
		this.name = packetReader.ReadString();
		this.instruction = packetReader.ReadString();
		this.languageTag = packetReader.ReadString();
		uint num = packetReader.ReadUInt32();
		// Caps the prompt count at 1024 before the arrays are allocated, so a huge count from the
		// wire cannot force a large allocation; 1024 is allowed, while 1025 throws
		// InvalidOperationException.
		if (num > 1024)
		{
			throw new InvalidOperationException();
		}
		this.prompts = new string[num];
		this.echo = new bool[num];
		for (int i = 0; i < this.prompts.Length; i++)
		{
			// Each prompt string is followed directly by its flag on the wire, so echo[i] belongs
			// to prompts[i].
			this.prompts[i] = packetReader.ReadString();
			this.echo[i] = packetReader.ReadBool();
		}
	}
}
