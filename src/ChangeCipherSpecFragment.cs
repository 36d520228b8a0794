/*
 * A ChangeCipherSpec record fragment whose body is always the single byte 1.
 */
using Rebex.Net;

internal class ChangeCipherSpecFragment : Fragment
{
	public override int Length
	{
		get { return 1; }
	}

	public override void WriteTo(byte[] buffer, int offset)
	{
		buffer[offset] = 1;
	}

	public ChangeCipherSpecFragment()
		: base(TlsContentType.ChangeCipherSpec)
	{
	}
}
