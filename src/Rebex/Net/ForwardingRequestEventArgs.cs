using System;

namespace Rebex.Net
{
	/// <summary>
	/// Raised when the server opens a channel for an active remote port forwarding.
	/// </summary>
	internal class ForwardingRequestEventArgs : EventArgs
	{
		private readonly SshSession2 _session;

		private readonly SshForwardingHandle _handle;

		private readonly ChannelOpenRequestMessage _request;

		internal ForwardingRequestEventArgs(SshSession2 session, SshForwardingHandle handle, ChannelOpenRequestMessage request)
		{
			this._session = session;
			this._handle = handle;
			this._request = request;
		}
	}
}
