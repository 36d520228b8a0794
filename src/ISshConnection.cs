using Rebex;
using System;
using System.Net;

/// <summary>
/// Lock on SyncRoot when reading several members together, so they stay consistent with each other.
/// </summary>
internal interface ISshConnection : IDisposable
{
	int Id
	{
		get;
	}

	object Tag
	{
		get;
		set;
	}

	object SyncRoot
	{
		get;
	}

	string UserName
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

	ISshStreamEx[] GetStreams();

	void Connect();

	void RequestDisconnect();

	/// <summary>
	/// Raised with the exception wrapped in ValueEventArgs.
	/// </summary>
	event EventHandler<ValueEventArgs<Exception>> Error;

	ChannelStatus Status
	{
		get;
	}

	DateTime ConnectedAt
	{
		get;
	}
}
