using System;
using System.Collections.Generic;
using Rebex;

/// <summary>
/// Service that keeps track of the SSH channels of a connection.
/// </summary>
internal abstract class ChannelRegistry : ChannelHost
{
	private readonly object syncRoot;
	private SshTransport transport;

	/// <summary>
	/// Channels by their local identifier.
	/// </summary>
	private readonly Dictionary<int, SshChannel> endpoints;

	/// <summary>
	/// Source of channel handlers.
	/// </summary>
	private readonly ISshKeyStore keyStore;

	private int channelId;

	/// <summary>
	/// Initializes a new instance of the <see cref="ChannelRegistry"/> class.
	/// </summary>
	public ChannelRegistry(ISshKeyStore a)
	{
		this.syncRoot = new object();
		this.endpoints = new Dictionary<int, SshChannel>();
		this.keyStore = a;
	}

	/// <summary>
	/// Gets the service name.
	/// </summary>
	/// <value>The service name.</value>
	public override string ChannelTypeName
	{
		get { return StringLookup.GetString(15623); }
	}

	/// <summary>
	/// Gets the channels of the service.
	/// </summary>
	/// <returns>The registered channels.</returns>
	public override ISshStreamEx[] GetChannels()
	{
		var l = new List<ISshStreamEx>();

		lock (syncRoot)
		{
			foreach (ISshStreamEx e in endpoints.Values)
			{
				l.Add(e);
			}
		}

		return l.ToArray();
	}

	internal int AllocateChannelId()
	{
		int a;
		lock (syncRoot)
		{
			// get channel id
			do
			{
				a = channelId;
				channelId++;
			}
			while (endpoints.ContainsKey(a));

			// A null placeholder reserves the id until RegisterChannel stores the real channel.
			endpoints.Add(a, null);	// mark id as used by some channel
		}

		return a;
	}

	internal void RegisterChannel(int a, SshChannel b)
	{
		lock (syncRoot)
		{
			endpoints[a] = b;
		}
	}

	internal void UnregisterChannel(int a)
	{
		lock (syncRoot)
		{
			// Removing an unknown id is treated as a protocol error, not ignored.
			if (!endpoints.ContainsKey(a))
			{
				throw new ProtocolException(true, SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(117074), new object[] { a }));
			}

			endpoints.Remove(a);
		}
	}

	/// <summary>
	/// Gets the <see cref="SshChannel"/> specified by <paramref name="id"/>.
	/// </summary>
	/// <param name="id">Channel id.</param>
	/// <returns>Found <see cref="SshChannel"/>.</returns>
	internal SshChannel GetChannel(int id)
	{
		SshChannel a;
		lock (syncRoot)
		{
			// A reserved id with no channel registered yet returns null instead of throwing.
			if (!endpoints.TryGetValue(id, out a))
			{
				throw new ProtocolException(true, SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(117074), new object[] { id }));
			}
		}

		return a;
	}

	/// <summary>
	/// Sets the transport associated with the service.
	/// </summary>
	/// <param name="parent">The transport.</param>
	protected internal override void Initialize(SshTransport parent)
	{
		this.transport = parent;
	}

	/// <summary>
	/// Called when closing the connection, aborts all channels.
	/// </summary>
	protected internal override void CloseAll()
	{
		lock (syncRoot)
		{
			foreach (SshChannel endP in this.endpoints.Values)
			{
				// Reserved ids with no channel yet hold null and are skipped.
				if (endP != null)
				{
					transport.Log(LogLevel.Verbose, StringUtilities.Format(StringLookup.GetString(117110), new object[] { endP.LocalId }));
					endP.Abort();
				}
			}

			// After CloseAll no ids remain, so later lookups of old channels throw.
			endpoints.Clear();
		}
	}

	internal ISshWriter CreateHandler(string command, string subsystem, out string error)
	{
		return keyStore.CreateHandler(command, subsystem, out error);
	}

	internal bool OpenHandler(string name, int port, Action<ISshWriter> callback)
	{
		return keyStore.TryConnect(name, port, callback);
	}

	internal object CreateChannelToken()
	{
		return keyStore.GetUser();
	}
}
