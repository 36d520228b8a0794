using Rebex;
using System;
using System.Net;

/// <summary>
/// One SSH connection as the server host sees it.
/// </summary>
internal interface ISshConnection : IDisposable
{
	int ConnectionId
	{
		get;
	}

	object Tag
	{
		get;
		set;
	}

	/// <summary>
	/// The identification line the other side sent.
	/// </summary>
	string ServerVersion
	{
		get;
	}

	EndPoint RemoteEndPoint
	{
		get;
	}

	ILogWriter LogWriter
	{
		get;
		set;
	}

	ISshStreamEx[] GetChannels();

	/// <summary>
	/// The signed-in user, or null before sign-in.
	/// </summary>
	object ChannelToken
	{
		get;
	}

	void Connect();

	void RequestDisconnect();

	/// <summary>
	/// Raised when the connection ends, with the exception wrapped in ValueEventArgs (null on a
	/// normal close).
	/// </summary>
	event EventHandler<ValueEventArgs<Exception>> Error;

	SshConnectionStatus Status
	{
		get;
	}

	DateTime ConnectedAt
	{
		get;
	}
}
