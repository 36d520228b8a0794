/*
 * Parses a received packet whose leading byte must be 51 into a list of method names and a
 * partial-success flag; there is no send path.
 */
using System.Text;
using Rebex.Net;

internal class AuthFailureMessage : SerializableBase
{
	private string[] allowedMethods;

	private bool partialSuccess;

	public string[] AllowedMethods
	{
		get
		{
			return this.allowedMethods;
		}
	}

	public bool PartialSuccess
	{
		get
		{
			return this.partialSuccess;
		}
	}

	public AuthFailureMessage(byte[] buffer, int offset, int length, Encoding currentEncoding)
	{
		DataReader packetReader = new DataReader(buffer, offset, length, currentEncoding);
		byte b = packetReader.ReadByte();
		if (b != 51)
		{
			throw new SshException(SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(22150), new object[] { b }));
		}
		// Fields are read in wire order: first the name list, then the one-byte flag.
		this.allowedMethods = packetReader.ReadStringArray();
		this.partialSuccess = packetReader.ReadBool();
	}
}
