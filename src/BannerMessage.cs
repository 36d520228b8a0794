/*
 * Parses a packet with leading byte 53 into display text, replacing characters that could act as
 * terminal controls.
 */
using System.Text;
using Rebex.Net;

internal class BannerMessage : SerializableBase
{
	private string banner;

	public string Banner
	{
		get
		{
			return this.banner;
		}
	}

	public BannerMessage(byte[] buffer, int offset, int length, Encoding currentEncoding)
	{
		DataReader packetReader = new DataReader(buffer, offset, length, currentEncoding);
		byte b = packetReader.ReadByte();
		if (b != 53)
		{
			throw new SshException(SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(22150), new object[] { b }));
		}
		string str = packetReader.ReadString();
		StringBuilder stringBuilder = new StringBuilder();
		int num = 0;
		char c;
		// Characters below space other than newline, and the value 127, become spaces; for example
		// "a\tb" becomes "a b", while characters above 127 pass unchanged.
		while (num < str.Length)
		{
			c = str[num];
			if ((c >= ' ' && c != 127) || c == '\n')
			{
				stringBuilder.Append(c);
			}
			else
			{
				stringBuilder.Append(' ');
			}
			num++;
		}
		this.banner = stringBuilder.ToString();
		// The second string is read only to consume it, and its value is discarded.
		packetReader.ReadString();
	}
}
