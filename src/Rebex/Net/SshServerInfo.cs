namespace Rebex.Net
{
	/// <summary>
	/// The algorithm lists the server offered in its key exchange init message.
	/// </summary>
	internal class SshServerInfo
	{
		private readonly string[] _serverHostKeyAlgorithms;

		internal SshServerInfo(KeyExchangeInitMessage serverInit)
		{
			this._serverHostKeyAlgorithms = serverInit.ServerHostKeyAlgorithms;
		}

		public string[] ServerHostKeyAlgorithms => this._serverHostKeyAlgorithms;
	}
}
