using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;

using Rebex.Security.Cryptography;
using Rebex.Net;

public partial class ServerHost : IDisposable
{
	/// <summary>
	/// Initializes a new instance of the <see cref="ServerHost"/> class.
	/// </summary>
	public ServerHost()
	{
		instanceId = Interlocked.Increment(ref instanceCounter);
		syncRoot = new object();

		// Account names are matched ignoring case, so names differing only in case collide as
		// keys.
		accounts = new Dictionary<string, UserAccount>(StringComparer.OrdinalIgnoreCase);
		entries = new EntryCollection(accounts);

		bindings = new EndpointBindingCollection();
		listeners = new Dictionary<IPEndPoint, ConnectionListener>();
		privateKeys = new PrivateKeyCollection();
		endpoints = new List<NamedItem>();
		handlers = new List<SessionHandlerBase>();
		// A live view over the handlers, not a snapshot; each enumeration reflects the current
		// sessions.
		sessions = new SessionEnumerable(this);

		options = new ServerSettings();
	}

	internal virtual void OnListenerAdded(SessionHandlerBase handler)
	{
	}

	internal virtual void OnListenerRemoved(SessionHandlerBase handler)
	{
	}

	/// <summary>
	/// Gets a value indicating whether the server is started.
	/// </summary>
	public bool IsStarted
	{
		get
		{
			lock (syncRoot)
			{
				return isStarted;
			}
		}
	}

	/// <summary>
	/// Gets server's settings.
	/// </summary>
	public ServerSettings Options
	{
		get { return options; }
		internal set
		{
			// Null is rejected so Start and ListenOn can always read settings without a null
			// check.
			if (value == null)
			{
				throw new ArgumentNullException("value");
			}

			options = value;
		}
	}

	/// <summary>
	/// Gets user accounts by name.
	/// </summary>
	internal IDictionary<string, UserAccount> AccountsByName
	{
		get { return accounts; }
	}

	/// <summary>
	/// Collection of server's private keys.
	/// </summary>
	public ICollection<SshPrivateKey> PrivateKeys
	{
		get { return privateKeys; }
	}

	/// <summary>
	/// Gets server end points.
	/// </summary>
	public IEnumerable<NamedItem> Endpoints
	{
		get { return endpoints; }
	}


	/// <summary>
	/// Gets endpoint bindings.
	/// </summary>
	public EndpointBindingCollection Bindings
	{
		get { return bindings; }
	}

	/// <summary>
	/// Gets server sessions.
	/// </summary>
	public IEnumerable<ThreadSession> Sessions
	{
		get { return sessions; }
	}

	/// <summary>
	/// List of authorized users.
	/// </summary>
	public EntryCollection Subsystems
	{
		get { return entries; }
	}

	internal void ThrowIfDisposed()
	{
		if (isDisposed)
		{
			throw new ObjectDisposedException(StringLookup.GetString(9548));
		}
	}

	/// <summary>
	/// Releases resources consumed by this server.
	/// </summary>
	public void Dispose()
	{
		// Dispose is idempotent; a second call returns without touching the already cleared
		// collections.
		lock (syncRoot)
		{
			if (isDisposed)
			{
				return;
			}

			isDisposed = true;
			isStarted = false;

			foreach (ConnectionListener listener in listeners.Values)
			{
				listener.Dispose();
			}

			// Sessions are enumerated before handlers is cleared, since the enumeration walks the
			// handlers.
			foreach (ThreadSession session in sessions)
			{
				session.Terminate();
			}

			listeners.Clear();
			handlers.Clear();
		}
	}
}
