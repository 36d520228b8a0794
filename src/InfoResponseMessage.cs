/*
 * Send-only message that writes byte 61, the response count as uint32, then each response string
 * in order; for example ("a", "b") gives 61, 2, "a", "b".
 */
using Rebex.Net;

internal class InfoResponseMessage : SerializableBase
{
	private string[] responses;

	public override void WriteTo(EncodedMemoryStream writer)
	{
		SerializableBase.WriteByte2(writer, 61);
		SerializableBase.WriteUInt32(writer, (uint)this.responses.Length);
		int num = 0;
		while (num < this.responses.Length)
		{
			SerializableBase.WriteString(writer, this.responses[num]);
			num++;
		}
	}

	public InfoResponseMessage(params string[] responses)
	{
		this.responses = responses;
	}
}
