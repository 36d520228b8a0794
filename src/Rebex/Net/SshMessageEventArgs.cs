using System;

namespace Rebex.Net
{
	/// <summary>
	/// Carries a text message received from the server (the authentication banner).
	/// </summary>
	[Serializable]
	internal class SshMessageEventArgs : EventArgs
	{
		private readonly string _message;

		internal SshMessageEventArgs(string message)
		{
			this._message = message;
		}

		public string Message => this._message;
	}
}
