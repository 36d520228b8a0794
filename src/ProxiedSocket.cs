/*
 * Wraps a blocking TCP connection that can be opened directly or through a proxy described by a
 * private copy of Proxy settings, and exposes it through socket-like send, receive, poll and
 * connect calls. A ProxyConnectorBase does the connect or bind work, and on success hands over a
 * SocketWrapper that all data-transfer calls then use. m_state, m_socket and m_connector are
 * shared with timer callbacks and other threads, so they are changed only under m_locker. Connect
 * works only once per instance. Accepting takes two calls in order: GetRemoteEndPoint (or
 * BeginAccept) binds, then GetPeer (or BeginDisconnect) returns a new connected instance and
 * closes this one.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using Rebex.Net;

/// <summary>
/// Once an instance has left the Initial state it can't return to it, so a failed or closed
/// instance must be replaced rather than reconnected.
/// </summary>
internal class ProxiedSocket : ITimedStream, IAsyncSocket, ISocket, IDisposable, HandledSocket
{
	// 
	// constructors
	// 

	public ProxiedSocket() : this(new Proxy())
	{
	}

	// creates a stream around an existing connected socket
	public ProxiedSocket(Socket socket) : this(new Proxy())
	{
		// Chaining to this(new Proxy()) gives this instance default proxy settings before the
		// checks below; any failed check throws before the state becomes Connected.
		if (socket == null)
			throw new ArgumentNullException(StringLookup.GetString(26998));

		if (socket.SocketType != SocketType.Stream)
			throw new ArgumentException(StringLookup.GetString(19720), StringLookup.GetString(26998));
		if (!socket.Blocking)
			throw new ArgumentException(StringLookup.GetString(19749), StringLookup.GetString(26998));
		if (socket.ProtocolType != ProtocolType.Tcp)
			throw new ArgumentException(StringLookup.GetString(19965), StringLookup.GetString(26998));
		if (!socket.Connected)
			throw new InvalidOperationException(StringLookup.GetString(19869));

		// The wrapped socket starts in Connected without a connector, and m_remoteEndPoint stays
		// null, so RemoteEndPoint falls back to the socket's own remote endpoint.
		m_state = SocketState.Connected;
		m_socket = new SocketWrapper(socket);
	}

	// creates a stream with specified proxy information
	public ProxiedSocket(Proxy proxy)
	{
		if (proxy == null)
			throw new ArgumentNullException(StringLookup.GetString(19897));

		// save proxy settings
		m_proxy = new Proxy();
		// Each setting is copied into a new Proxy, so later assignments to the caller's Proxy
		// properties do not change this socket's behaviour.
		m_proxy.ProxyType = proxy.ProxyType;
		m_proxy.AuthenticationMethod = proxy.AuthenticationMethod;
		m_proxy.HttpUserAgent = proxy.HttpUserAgent;
		m_proxy.Host = proxy.Host;
		m_proxy.Port = proxy.Port;
		m_proxy.UserName = proxy.UserName;
		m_proxy.Password = proxy.Password;
		m_proxy.Domain = proxy.Domain;
		m_proxy.Encoding = proxy.Encoding;
		m_proxy.SendRetryTimeout = proxy.SendRetryTimeout;
		m_proxy.LocalPortRange = proxy.LocalPortRange;
		m_proxy.LogWriter = proxy.LogWriter;
		m_proxy.BypassList = proxy.BypassList;
		m_proxy.SendBufferSize = proxy.SendBufferSize;
		m_proxy.ReceiveBufferSize = proxy.ReceiveBufferSize;
	}

	// creates an accepted stream
	private ProxiedSocket(Proxy proxy, SocketWrapper socket, EndPoint remoteEndPoint)
	{
		// save proxy settings
		m_proxy = new Proxy();
		// Builds the connected instance that GetPeer returns from a finished accept.
		// LocalPortRange is not among the copied settings.
		m_proxy.ProxyType = proxy.ProxyType;
		m_proxy.AuthenticationMethod = proxy.AuthenticationMethod;
		m_proxy.HttpUserAgent = proxy.HttpUserAgent;
		m_proxy.Host = proxy.Host;
		m_proxy.Port = proxy.Port;
		m_proxy.UserName = proxy.UserName;
		m_proxy.Password = proxy.Password;
		m_proxy.Domain = proxy.Domain;
		m_proxy.Encoding = proxy.Encoding;
		m_proxy.SendRetryTimeout = proxy.SendRetryTimeout;
		m_proxy.LogWriter = proxy.LogWriter;
		m_proxy.BypassList = proxy.BypassList;
		m_proxy.SendBufferSize = proxy.SendBufferSize;
		m_proxy.ReceiveBufferSize = proxy.ReceiveBufferSize;

		// finish it
		m_state = SocketState.Connected;
		m_socket = socket;
		m_remoteEndPoint = remoteEndPoint;
	}

	// 
	// private helpers
	// 

	// throws an exception if the stream has been disposed
	private void CheckAvailable()
	{
		// Only Closed counts as disposed; the other states pass, and the caller decides what each
		// one allows.
		if (m_state == SocketState.Closed)
			throw new ObjectDisposedException(base.GetType().Name, StringLookup.GetString(19820));
	}

	// locks the m_locker and returns the socket if it is in the specified state
	private SocketWrapper LockStateLocked(SocketState state)
	{
		// Returns null on any state mismatch, so callers treat null as "not usable now" without
		// knowing the actual state.
		lock (m_locker)
		{
			if (m_state != state)
				return null;
			return m_socket;
		}
	}

	// returns the connected socket or throws
	private SocketWrapper GetConnectedSocket()
	{
		SocketWrapper locked = LockStateLocked(SocketState.Connected);
		if (locked == null)
		{
			// Gives a Closed instance an ObjectDisposedException, and an instance in Initial,
			// Connecting, Accepting or Accepted an InvalidOperationException.
			CheckAvailable();
			throw new InvalidOperationException(StringLookup.GetString(19891));
		}
		return locked;
	}

	// 
	// properties
	// 

	// gets local port allocation range settings
	public PortRange LocalPortRange
	{
		get { return m_proxy.LocalPortRange; }
	}

	// gets host of the proxy
	public string ProxyHost
	{
		get { return m_proxy.Host; }
	}

	// gets port of the proxy
	public int ProxyPort
	{
		get { return m_proxy.Port; }
	}

	// gets protocol used by proxy
	public ProxyType ProxyType
	{
		get { return m_proxy.ProxyType; }
	}

	// gets authentication used on proxy
	public ProxyAuthentication ProxyAuthentication
	{
		get { return m_proxy.AuthenticationMethod; }
	}

	// gets user name used for proxy authentication
	public string ProxyUserName
	{
		get { return m_proxy.UserName; }
	}

	// gets password used for proxy authentication
	public string ProxyPassword
	{
		get { return m_proxy.Password; }
	}

	// gets domain name used for proxy authentication
	public string Domain
	{
		get { return m_proxy.Domain; }
	}

	// gets or sets the size of the socket send buffer
	public int SendBufferSize
	{
		// GetValueOrDefault turns an unset (null) size into 0.
		get { return m_proxy.SendBufferSize.GetValueOrDefault(); }

		set
		{
			// Example: 0 or -5 clears the setting (the getter then returns 0), 100 is raised to
			// 1024, and 4096 is kept. These values are stored only in the Proxy copy and are not
			// pushed to an existing socket here.
			if (value <= 0)
				m_proxy.SendBufferSize = null;
			else
				m_proxy.SendBufferSize = Math.Max(1024, value);
		}
	}

	// gets or sets the size of the socket receive buffer
	public int ReceiveBufferSize
	{
		get { return m_proxy.ReceiveBufferSize.GetValueOrDefault(); }

		set
		{
			if (value <= 0)
				m_proxy.ReceiveBufferSize = null;
			else
				m_proxy.ReceiveBufferSize = Math.Max(1024, value);
		}
	}

	// gets or sets the read/write timeout
	public int Timeout
	{
		get
		{
			// m_timeout starts at 0, so before any assignment this getter returns 0, and Connect
			// and the accept calls schedule no timeout timer.
			if (m_timeout == int.MaxValue)
				return -1;
			return m_timeout;
		}

		set
		{
			// Example: -5 throws, 0 and -1 store -1 (no timer), 200 is raised to 500, and 1000 is
			// kept.
			if (value < -1)
				throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(26928), value, StringLookup.GetString(16654));

			if (value < 1)
				m_timeout = -1;
			else if (value < 500)
				m_timeout = 500;
			else
				m_timeout = value;

			// apply to the socket if we can
			SocketWrapper locked = m_socket;
			// m_socket is read once into a local so a concurrent Close that nulls the field can't
			// cause a null dereference between the check and the assignment.
			if (locked != null)
				locked.Timeout = m_timeout;
		}
	}

	// gets underlying socket or null if it was not yet established
	public Socket Socket
	{
		get
		{
			SocketWrapper locked = m_socket;
			return locked == null ? null : locked.UnderlyingSocket;
		}
	}

	// (from ISocketFactory)
	public ISocketFactory SocketFactory
	{
		get { return m_proxy; }
	}

	// gets remote endpoint of the connection
	public EndPoint RemoteEndPoint
	{
		get
		{
			lock (m_locker)
			{
				// Locking m_locker again inside LockStateLocked is allowed because C# Monitor
				// locks are reentrant on the same thread.
				SocketWrapper locked = LockStateLocked(SocketState.Connected);
				if (locked == null)
					return null;

				// Prefers the endpoint recorded by Connect or by the accept path, and otherwise
				// uses the socket's own remote endpoint.
				return m_remoteEndPoint ?? locked.RemoteEndPoint;
			}
		}
	}

	public EndPoint LocalEndPoint
	{
		get
		{
			SocketWrapper locked = LockStateLocked(SocketState.Connected);
			if (locked == null)
				return null;

			// Returns null when the local endpoint is not an IPEndPoint.
			return locked.LocalEndPoint as IPEndPoint;
		}
	}

	public ConnectionEndPoints EndPoints
	{
		get
		{
			lock (m_locker)
			{
				SocketWrapper locked = LockStateLocked(SocketState.Connected);
				if (locked == null)
					return null;

				return new ConnectionEndPoints(this);
			}
		}
	}

	// gets handle to the underlying socket
	public IntPtr Handle
	{
		get
		{
			SocketWrapper locked = LockStateLocked(SocketState.Connected);
			return locked == null ? IntPtr.Zero : locked.Handle;
		}
	}

	// gets the number of bytes available to read from the underlying socket
	public int Available
	{
		get
		{
			SocketWrapper locked = LockStateLocked(SocketState.Connected);
			return locked == null ? 0 : locked.Available;
		}
	}

	// waits the specified time for the socket state
	public bool Poll(int microSeconds, SelectMode selectMode)
	{
		// A socket that is not connected reports ready, so a caller that polls then receives gets
		// the exception from GetConnectedSocket and does not wait.
		SocketWrapper locked = LockStateLocked(SocketState.Connected);
		if (locked == null)
			return true;

		try
		{
			return locked.Poll(microSeconds, selectMode);
		}
		catch (SocketException e)
		{
			// Only the not-a-socket error is absorbed. It closes this instance and reports ready;
			// every other SocketException is rethrown.
			if (NetworkHelper.ErrorCode(e) != NetworkHelper.NotASocket)
				throw;

			// the underlying socket has already been disposed
			Close();
			return true;
		}
	}

	bool ITimedStream.Poll(int microSeconds)
	{
		// Timed-stream polling only waits for read readiness.
		return Poll(microSeconds, SelectMode.SelectRead);
	}

	public bool IsConnected
	{
		get
		{
			SocketWrapper locked = LockStateLocked(SocketState.Connected);
			if (locked == null)
				return false;

			return locked.IsConnected;
		}
	}

	/// <summary>
	/// Returns the top-level SocketState type, not the private nested enum of the same name.
	/// </summary>
	public global::SocketState GetState()
	{
		SocketWrapper locked = LockStateLocked(SocketState.Connected);
		if (locked == null)
			return global::SocketState.Closed;

		// Buffered data means Open even if the peer has already shut down, so unread bytes are
		// still reported.
		if (locked.Available > 0)
			return global::SocketState.Open;

		if (!locked.IsConnected)
			return global::SocketState.Closed;

		// A read poll of 100 microseconds that shows nothing means an idle live connection. A
		// readable socket with zero bytes available means the peer closed, which is reported as
		// Closed.
		if (!locked.Poll(100, SelectMode.SelectRead))
			return global::SocketState.Open;

		return locked.Available > 0 ? global::SocketState.Open : global::SocketState.Closed;
	}

	// 
	// data transfer
	// 

	public int Send(byte[] buffer, int offset, int size)
	{
		CoreUtilities.ValidateBufferRange(buffer, offset, size);
		return Send(buffer, offset, size, SocketFlags.None);
	}

	// sends the data and retries until all bytes are sent or the retry timeout exceeds
	public int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags)
	{
		// The first attempt handles the common case of one full send; the retry logic runs only
		// after a partial send.
		CoreUtilities.ValidateBufferRange(buffer, offset, size);
		SocketWrapper locked = GetConnectedSocket();

		int remaining = size;
		int sent = locked.Send(buffer, offset, remaining, socketFlags);
		if (sent == remaining)
			return size;

		// proceed the SendRetryTimeout mechanism
		int sendRetryTimeout = m_proxy.SendRetryTimeout;
		// Without a proxy retry timeout the read/write timeout is used; if that is also 0 or -1,
		// the loop retries with no time limit.
		if (sendRetryTimeout <= 0)
			sendRetryTimeout = m_timeout;

		// Example: size 10000 with 6000 sent first moves offset forward by 6000 and leaves
		// remaining at 4000 for the loop.
		offset += sent;
		remaining -= sent;
		int msStarted = Environment.TickCount;

		while (size > 0)
		{
			sent = locked.Send(buffer, offset, remaining, socketFlags);
			offset += sent;
			remaining -= sent;

			// check all bytes have been sent
			if (remaining == 0)
				return size;

			// Subtracting TickCount values gives the elapsed milliseconds even across the
			// counter's wrap in the default unchecked context. The check runs only after a send,
			// so at least one retry happens before the exception.
			if (sendRetryTimeout > 0 && Environment.TickCount - msStarted >= sendRetryTimeout)
				break;
		}

		throw new ProxySocketException(
			StringLookup.GetString(20058),
			ProxySocketExceptionStatus.SendRetryTimeout);
	}

	public int Receive(byte[] buffer, int offset, int size)
	{
		CoreUtilities.ValidateBufferRange(buffer, offset, size);
		SocketWrapper locked = GetConnectedSocket();
		return locked.Receive(buffer, offset, size, SocketFlags.None);
	}

	public int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags)
	{
		CoreUtilities.ValidateBufferRange(buffer, offset, size);
		SocketWrapper locked = GetConnectedSocket();
		return locked.Receive(buffer, offset, size, socketFlags);
	}

	public int Send(byte[] buffer)
	{
		CoreUtilities.ThrowIfNull(buffer, StringLookup.GetString(20084));
		return Send(buffer, 0, buffer.Length, SocketFlags.None);
	}

	public int Send(byte[] buffer, SocketFlags socketFlags)
	{
		CoreUtilities.ThrowIfNull(buffer, StringLookup.GetString(20084));
		return Send(buffer, 0, buffer.Length, socketFlags);
	}

	/// <summary>
	/// Range checking is left to the four-argument overload this calls.
	/// </summary>
	public int Send(byte[] buffer, int size, SocketFlags socketFlags)
	{
		return Send(buffer, 0, size, socketFlags);
	}

	public IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags,
		AsyncCallback asyncCallback, object state)
	{
		CoreUtilities.ValidateBufferRange(buffer, offset, size);
		SocketWrapper locked = GetConnectedSocket();
		return locked.BeginReceive(buffer, offset, size, socketFlags, asyncCallback, state);
	}

	/// <summary>
	/// Requires the Connected state again, so ending an operation after Close throws instead of
	/// reaching the wrapper.
	/// </summary>
	public int EndReceive(IAsyncResult ar)
	{
		SocketWrapper locked = GetConnectedSocket();
		return locked.EndReceive(ar);
	}

	public int Receive(byte[] buffer)
	{
		CoreUtilities.ThrowIfNull(buffer, StringLookup.GetString(20084));
		SocketWrapper locked = GetConnectedSocket();
		return locked.Receive(buffer, 0, buffer.Length, SocketFlags.None);
	}

	public int Receive(byte[] buffer, SocketFlags socketFlags)
	{
		CoreUtilities.ThrowIfNull(buffer, StringLookup.GetString(20084));
		SocketWrapper locked = GetConnectedSocket();
		return locked.Receive(buffer, 0, buffer.Length, socketFlags);
	}

	public int Receive(byte[] buffer, int size, SocketFlags socketFlags)
	{
		CoreUtilities.ValidateBufferRange(buffer, 0, size);
		SocketWrapper locked = GetConnectedSocket();
		return locked.Receive(buffer, 0, size, socketFlags);
	}

	public IAsyncResult BeginSend(byte[] buffer, int offset, int size, SocketFlags socketFlags,
		AsyncCallback asyncCallback, object state)
	{
		CoreUtilities.ValidateBufferRange(buffer, offset, size);
		SocketWrapper locked = GetConnectedSocket();
		return locked.BeginSend(buffer, offset, size, socketFlags, asyncCallback, state);
	}

	public int EndSend(IAsyncResult ar)
	{
		SocketWrapper locked = GetConnectedSocket();
		return locked.EndSend(ar);
	}

	// 
	// static methods
	// 

	// determines whether the specified string is an IP address
	public static bool IsIPAddress(string addr)
	{
		// Port 0 is only a placeholder; the result counts as an address when the host string
		// parses to an endpoint.
		return NetworkHelper.ParseEndPoint(addr, 0) != null;
	}

	// converts from port number and host name to IPEndPoint
	public static IPEndPoint ResolveIPEndPoint(string host, int port)
	{
		return NetworkHelper.ParseEndPoint(host, port);
	}

	// converts from port number and the host entry class to IPEndPoint
	public static IPEndPoint SelectIPEndPoint(IPHostEntry iphe, int port)
	{
		return NetworkHelper.SelectEndPoint(iphe, port);
	}

	// 
	// obsolete
	// 

	[Obsolete("GetAddressLong method has been deprecated and will be removed. Use IPAddress.GetAddressBytes method instead.", true)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Browsable(false)]
	public static long UnsupportedAddressLong(IPAddress address)
	{
		// Both members are marked obsolete with error set to true, so any call fails to compile,
		// and a call made by reflection throws.
		throw new NotSupportedException(StringLookup.GetString(20077));
	}

	[Browsable(false)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Obsolete("GetAddressBytes method has been deprecated and will be removed. Use IPAddress.GetAddressBytes method instead.", true)]
	public static byte[] UnsupportedAddressBytes(IPAddress address)
	{
		throw new NotSupportedException(StringLookup.GetString(20178));
	}

	// 
	// socket methods
	// 

	public void Shutdown(SocketShutdown who)
	{
		SocketWrapper locked = GetConnectedSocket();
		locked.Shutdown(who);
	}

	public void Connect(string host, int port)
	{
		if (host == null)
			throw new ArgumentNullException(StringLookup.GetString(20150));

		// Valid TCP ports are 1 to 65535; 0 is rejected here even though IPEndPoint accepts it.
		if (port < 1 || port > 65535)
			throw new ArgumentOutOfRangeException(StringLookup.GetString(20139));

		// The pair is wrapped as a DnsEndPoint, and the EndPoint overload turns it into an
		// IPEndPoint when the host is a literal address.
		DnsEndPoint remoteEndPoint = new DnsEndPoint(host, port);
		Connect(remoteEndPoint);
	}

	public void Connect(EndPoint remoteEndPoint)
	{
		if (remoteEndPoint == null)
			throw new ArgumentNullException(StringLookup.GetString(31698));

		// Checked here before any parsing, and again under the lock, because Close may run in
		// between.
		CheckAvailable();

		EndPoint target = remoteEndPoint as IPEndPoint;
		if (target == null)
		{
			DnsEndPoint dnsRemoteEndPoint = remoteEndPoint as DnsEndPoint;
			// Only IPEndPoint and DnsEndPoint targets are supported; any other EndPoint subtype
			// throws.
			if (dnsRemoteEndPoint == null)
				throw new ProxySocketException(StringLookup.GetString(17043),
					ProxySocketExceptionStatus.UnclassifiableError);

			// convert it
			target = NetworkHelper.ParseEndPoint(dnsRemoteEndPoint.Host, dnsRemoteEndPoint.Port);
			// A host that does not parse as an address stays a DnsEndPoint, and the connector
			// receives the name unchanged.
			if (target == null)
				target = dnsRemoteEndPoint;
		}

		bool completed = false;
		bool timedOut = false;
		ProxyConnectorBase connector;
		lock (m_locker)
		{
			// throw in case of being disposed
			CheckAvailable();

			// check the state
			if (m_state != SocketState.Initial)
				throw new InvalidOperationException(StringLookup.GetString(20128));

			// The connector is created and stored under the lock, so a concurrent Close sees
			// m_connector and can close it while Connect is blocked.
			connector = ProxyConnectorBase.CreateForEndPoint(m_proxy, m_timeout, target);

			if (m_timeout > 0)
			{
				// The timer closes the connector only if Connect has not finished. It sets
				// timedOut first so that the SocketException caused by the close is reported as a
				// timeout and not as a plain socket error.
				CoreUtilities.ScheduleTimerAction(() =>
				{
					lock (m_locker)
					{
						if (!completed)
						{
							timedOut = true;
							connector.Close();
						}
					}
				}, null, m_timeout);
			}

			m_state = SocketState.Connecting;
			m_connector = connector;
		}

		bool success = false;
		EndPoint connectedEndPoint = null;
		try
		{
			try
			{
				// Runs outside the lock so Close and the timer callback can take m_locker while
				// the connection is being made.
				connectedEndPoint = connector.Connect(target);
				success = true;
			}
			catch (SocketException e)
			{
				lock (m_locker)
				{
					if (timedOut)
						throw new ProxySocketException(
							StringLookup.GetString(20338),
							ProxySocketExceptionStatus.Timeout);
				}

				throw new ProxySocketException(e);
			}
		}
		finally
		{
			lock (m_locker)
			{
				// Setting completed under the same lock as the timer callback means a timer that
				// fires after this point finds completed true and does nothing.
				completed = true;
				m_connector = null;
				if (success)
				{
					m_socket = connector.TakeSocket();
					m_remoteEndPoint = connectedEndPoint;
					m_state = SocketState.Connected;
				}
				else
				{
					// A failed connect leaves the instance Closed, not Initial, so the connector
					// is released and no second Connect is accepted.
					m_state = SocketState.Closed;
					connector.Close();
				}
			}
		}
	}

	public EndPoint GetRemoteEndPoint(ISocket acceptor)
	{
		if (acceptor == null)
			throw new ArgumentNullException(StringLookup.GetString(20244));

		CheckAvailable();

		// The acceptor must be another ProxiedSocket; the connector binds with respect to it.
		ProxiedSocket target = acceptor as ProxiedSocket;
		if (target == null)
			throw new InvalidOperationException(StringLookup.GetString(20230));

		bool completed = false;
		ProxyConnectorBase connector;
		lock (m_locker)
		{
			// throw in case of being disposed
			CheckAvailable();

			// check the state
			if (m_state != SocketState.Initial)
				throw new InvalidOperationException(StringLookup.GetString(20128));

			// Uses the plain factory, not the endpoint-specific one, because no target endpoint is
			// known when binding.
			connector = ProxyConnectorBase.Create(m_proxy, m_timeout);

			if (m_timeout > 0)
			{
				CoreUtilities.ScheduleTimerAction(() =>
				{
					lock (m_locker)
					{
						if (!completed)
							connector.Close();
					}
				}, null, m_timeout);
			}

			// On success the connector stays in m_connector in the Accepting state, where GetPeer
			// picks it up later.
			m_state = SocketState.Accepting;
			m_connector = connector;
		}

		bool success = false;
		try
		{
			EndPoint boundEndPoint = connector.Bind(target);
			success = true;
			return boundEndPoint;
		}
		catch (SocketException e)
		{
			throw new ProxySocketException(e);
		}
		finally
		{
			lock (m_locker)
			{
				completed = true;
				// Only a failed bind tears down the connector; a successful one is kept for
				// GetPeer.
				if (!success)
				{
					m_state = SocketState.Closed;
					m_connector = null;
					connector.Close();
				}
			}
		}
	}

	public ISocket GetPeer()
	{
		CheckAvailable();

		bool completed = false;
		ProxyConnectorBase connector;
		lock (m_locker)
		{
			connector = m_connector;
			// GetPeer is valid only after a successful GetRemoteEndPoint on this same instance.
			if (m_state != SocketState.Accepting || connector == null)
				throw new InvalidOperationException(StringLookup.GetString(20472));

			if (m_timeout > 0)
			{
				CoreUtilities.ScheduleTimerAction(() =>
				{
					lock (m_locker)
					{
						if (!completed)
							connector.Close();
					}
				}, null, m_timeout);
			}

			// Accepted blocks a second GetPeer from running on the same connector while this one
			// is in progress.
			m_state = SocketState.Accepted;
		}

		try
		{
			EndPoint peerEndPoint = connector.GetLocalEndPoint();
			SocketWrapper socket = connector.TakeSocket();
			// The new instance owns the taken socket; this instance keeps only the connector,
			// which the finally block closes.
			return new ProxiedSocket(m_proxy, socket, peerEndPoint);
		}
		catch (SocketException e)
		{
			throw new ProxySocketException(e);
		}
		finally
		{
			lock (m_locker)
			{
				completed = true;
				// This instance becomes Closed whether or not the peer was obtained, so each bind
				// yields at most one peer.
				m_state = SocketState.Closed;
				m_connector = null;
				connector.Close();
			}
		}
	}

	public void Close()
	{
		SocketWrapper locked;
		ProxyConnectorBase connector;
		lock (m_locker)
		{
			locked = m_socket;
			connector = m_connector;
			// Swapping the fields under the lock makes every later state check see Closed, so
			// other calls stop handing out the socket before it is closed.
			m_state = SocketState.Closed;
			m_socket = null;
			m_connector = null;
		}

		// close the underlying socket out of the locker
		if (locked != null)
			locked.Close();

		// Closing a pending connector interrupts a blocked Connect or accept on another thread,
		// which then ends in its own failure path.
		if (connector != null)
			connector.Close();
	}

	public IAsyncResult BeginConnect(string host, int port, AsyncCallback asyncCallback, object state)
	{
		// The async pair runs the synchronous Connect through CompletedTasks, so the same state
		// rules and exceptions apply and come back from EndConnect.
		return CompletedTasks.BeginInvoke<object>(
			() => { Connect(host, port); return null; }, asyncCallback, state);
	}

	public IAsyncResult BeginConnect(EndPoint remoteEP, AsyncCallback asyncCallback, object state)
	{
		return CompletedTasks.BeginInvoke<object>(
			() => { Connect(remoteEP); return null; }, asyncCallback, state);
	}

	public void EndConnect(IAsyncResult ar)
	{
		CompletedTasks.EndInvoke<object>(ar);
	}

	public IAsyncResult BeginAccept(ISocket acceptor, AsyncCallback asyncCallback, object state)
	{
		// Begins the bind step of accepting; EndAccept returns the bound endpoint produced by
		// GetRemoteEndPoint.
		return CompletedTasks.BeginInvoke<EndPoint>(
			() => GetRemoteEndPoint(acceptor), asyncCallback, state);
	}

	public EndPoint EndAccept(IAsyncResult ar)
	{
		return CompletedTasks.EndInvoke<EndPoint>(ar);
	}

	public IAsyncResult BeginDisconnect(AsyncCallback asyncCallback, object state)
	{
		// Runs GetPeer through GetPeerCore; EndDisconnect returns the accepted peer socket, or
		// rethrows its failure.
		return CompletedTasks.BeginInvoke<ISocket>(new Func<ISocket>(GetPeerCore), asyncCallback, state);
	}

	public ISocket EndDisconnect(IAsyncResult ar)
	{
		return CompletedTasks.EndInvoke<ISocket>(ar);
	}

	/// <summary>
	/// Releases the resources used by the stream.
	/// </summary>
	public void Dispose()
	{
		// Dispose is the same as Close, and repeated calls only close objects that are still
		// present.
		Close();
	}

	Option<ISocket> HandledSocket.SocketObject
	{
		get { return this; }
	}

	Option<Socket> HandledSocket.NativeSocket
	{
		// Yields the underlying Socket, which is null before a connection exists and after Close.
		get { return Socket; }
	}

	private ISocket GetPeerCore()
	{
		return GetPeer();
	}

	#region private members

	// state of the socket
	private enum SocketState
	{
		/// <summary>
		/// Transitions: Initial to Connecting to Connected or Closed; Initial to Accepting to
		/// Accepted to Closed; and Close moves any state to Closed.
		/// </summary>
		Initial = 0,
		Connecting = 1,
		Connected = 2,
		Accepting = 3,
		/// <summary>
		/// Accepted is held only while GetPeer runs; GetPeer then moves this instance to Closed.
		/// </summary>
		Accepted = 4,
		Closed = 5,
	}

	// locker of state
	private readonly object m_locker = new object();

	// state of the communication socket
	private SocketState m_state;

	// the connected socket
	private SocketWrapper m_socket;

	// read/write timeout
	private int m_timeout;

	// connector used while connecting or accepting
	private ProxyConnectorBase m_connector;

	// settings of the proxy server
	private Proxy m_proxy;

	// if specified, connected remote endpoint
	private EndPoint m_remoteEndPoint;

	#endregion
}
