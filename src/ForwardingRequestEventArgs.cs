using System;
using Rebex.Net;

/// <summary>
/// Raised when the server opens a channel for a port forwarded from the server side.
/// </summary>
internal class ForwardingRequestEventArgs : EventArgs
{
	private readonly SshSession2 session;

	private readonly SshForwardingHandle forwarding;

	private readonly ChannelOpenRequestMessage request;

	internal ForwardingRequestEventArgs(SshSession2 session, SshForwardingHandle forwarding, ChannelOpenRequestMessage request)
	{
		this.session = session;
		this.forwarding = forwarding;
		this.request = request;
	}
}
