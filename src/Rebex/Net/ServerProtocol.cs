namespace Rebex.Net
{
	/// <summary>
	/// Service a server listener offers.
	/// </summary>
	public enum ServerProtocol
	{
		Sftp = 1,
		Scp,
		Shell,
		Tunneling
	}
}
