/*
 * Adds a TLS layer on top of a wrapped ISocket and exposes it through blocking, APM-style and
 * Task-based socket members. The securitySocket field is null until Handshake or HandshakeAsync
 * creates a HandshakeSession, and ReleaseLayers and Close clear it again. While it is null, data
 * moves as plain bytes through the transport given to SetTransport. While it is set, reads and
 * writes go through the session. Connect, accept, poll and endpoint calls always go to the wrapped
 * socket, so the usual order is connect, SetTransport, then handshake. Debug and log output from
 * the session comes back in through the RaiseDebugEvent methods.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Rebex;
using Rebex.Net;
using Rebex.Security.Certificates;

/// <summary>
/// Wraps a socket and adds a TLS layer.
/// </summary>
internal class TlsSocket : IAsyncSocket, ISocket, ITimedStream, IAsyncDataConnection, IDataConnection, IDisposable
{
	/// <summary>
	/// Send/receive timeout in milliseconds, 60 seconds by default. The Timeout setter stores
	/// int.MaxValue to mean infinite.
	/// </summary>
	int timeout = 60000;

	/// <summary>
	/// Wrapped socket that handles connect, accept, disconnect, poll and endpoints. It is also
	/// closed by Close when there is neither a session nor a transport.
	/// </summary>
	private ISocket implementationSocket;
	/// <summary>
	/// TLS session, null until OpenSessionAsync runs. Members copy it into a local first, so a
	/// single call works on one instance even if the field is cleared meanwhile.
	/// </summary>
	private HandshakeSession securitySocket;

	// configuration
	bool isClosed;
	/// <summary>
	/// Settings passed to the session. OpenSessionAsync replaces them with the AsReadOnly result.
	/// </summary>
	TlsSettings configuration;
	ILogWriter logWriter;
	/// <summary>
	/// Host name taken from the last Connect or BeginConnect call and handed to the session when it
	/// is created. It is null after connecting to a non-IP endpoint.
	/// </summary>
	private string implicitTargetHostName;
	/// <summary>
	/// Transport set through SetTransport. It carries plain reads and writes while there is no
	/// session, and the handshake runs over it.
	/// </summary>
	IConnection internalSocket;
	TlsSocket3 internalOptions;
	private int logSourceID;
	/// <summary>
	/// Highest event level still raised to DebugEventInternal subscribers. Events with a greater
	/// value are not raised but can still be logged.
	/// </summary>
	private SslVersion internalLogLevel = SslVersion.StateChange;

	/// <summary>
	/// One shared factory for every instance, returned by SocketFactory.
	/// </summary>
	private static DefaultSocketFactory socketFactory = new DefaultSocketFactory();

	internal int LogId
	{
		get { return logSourceID; }
		private set { logSourceID = value; }
	}

	/// <summary>
	/// An event that traces low-level TLS events.
	/// </summary>
	[Obsolete("TlsDebug event API has been deprecated and will be removed. Use LogWriter instead.", true)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Browsable(false)]
	public event EventHandler<TlsDebugEventArgs> DebugEvent
	{
		add { DebugEventInternal += value; }
		remove { DebugEventInternal -= value; }
	}

	/// <summary>
	/// Backing event for the obsolete DebugEvent. The RaiseDebugEvent methods invoke it.
	/// </summary>
	internal event EventHandler<TlsDebugEventArgs> DebugEventInternal;

	/// <summary>
	/// Gets the underlying socket.
	/// </summary>
	public Socket Socket
	{
		// Returns null when the wrapped socket's info holds no handle.
		get { return SocketExtensions.GetSocketInfo(implementationSocket).Handle.ValueOr(null); }
	}

	/// <summary>
	/// All asynchronous connect, accept and disconnect calls go through this. It throws
	/// NotSupportedException when the wrapped socket does not implement IAsyncSocket.
	/// </summary>
	private IAsyncSocket BaseSocket
	{
		get
		{
			IAsyncSocket baseSocket = implementationSocket as IAsyncSocket;

			if (baseSocket == null)
				throw new NotSupportedException(StringLookup.GetString(525));

			return baseSocket;
		}
	}

	/// <summary>
	/// Gets or sets the timeout (in milliseconds) that applies to attempts
	/// to send or receive data.
	/// </summary>
	public int Timeout
	{
		// Values 0 and -1 both end up stored as int.MaxValue, so the getter reports -1 for
		// infinite.
		get { return this.timeout == int.MaxValue ? -1 : this.timeout; }
		set
		{
			// -1 and 0 -> infinite, values below 1000 are raised to 1000
			if (value < -1)
				throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(26928), value, StringLookup.GetString(16654));
			else if (value < 1)
				value = int.MaxValue;
			else if (value < 1000)
				value = 1000;

			// Worked cases: 500 is stored as 1000, 0 is stored as int.MaxValue, and -5 throws
			// before anything is stored.
			this.timeout = value;
			// The raw field value is pushed down, so the wrapped socket receives int.MaxValue
			// rather than -1 for infinite.
			if (implementationSocket != null)
				implementationSocket.Timeout = timeout;

			// apply to the existing channel
			HandshakeSession channel = securitySocket;
			// An existing session gets the new value too. A session created later copies the field
			// in OpenSessionAsync.
			if (channel != null)
				channel.Timeout = this.timeout;
		}
	}

	/// <summary>
	/// Gets the remote endpoint.
	/// </summary>
	public EndPoint RemoteEndPoint
	{
		get { return this.implementationSocket.RemoteEndPoint; }
	}

	/// <summary>
	/// Gets the local endpoint.
	/// </summary>
	public EndPoint LocalEndPoint
	{
		get { return this.implementationSocket.LocalEndPoint; }
	}

	public ConnectionEndPoints EndPoints
	{
		get
		{
			return new ConnectionEndPoints(implementationSocket);
		}
	}

	public bool Connected
	{
		get
		{
			HandshakeSession channel = securitySocket;
			if (channel != null)
				return channel.HasPendingData.Result;

			return implementationSocket.IsConnected;
		}
	}

	/// <summary>
	/// The amount of application data that can be read without accessing underlying socket.
	/// </summary>
	public int Available
	{
		get
		{
			IAsyncSocket baseSocket = this.BaseSocket;
			while (true)
			{
				HandshakeSession channel = securitySocket;
				if (channel == null)
					return baseSocket.Handle;

				int size = channel.ApplicationDataLength;
				if (size > 0)
					return size;

				if (!channel.IsEncrypting)
					return 0;

				TaskExtensions2.WaitFirstException(channel.ReceiveRecordAsync());
			}
		}
	}

	/// <summary>
	/// The wrapped socket is checked first. With a session, the state is also Readable while
	/// IsEncrypting is set or decrypted application data is buffered.
	/// </summary>
	public SocketState GetState()
	{
		if (ProxyResolver.ResolveStatus(implementationSocket) == SocketState.Readable)
			return SocketState.Readable;

		HandshakeSession channel = securitySocket;
		if (channel == null)
			return SocketState.None;

		if (channel.IsEncrypting)
			return SocketState.Readable;

		if (channel.ApplicationDataLength > 0)
			return SocketState.Readable;

		return SocketState.None;
	}

	/// <summary>
	/// Without a session this is a plain poll. With one, it loops until decrypted data is buffered,
	/// the session reaches Closed, or the wrapped socket poll returns false. Every pass may poll
	/// again with the full microSeconds, so the total wait can exceed it.
	/// </summary>
	public bool Poll(int microSeconds, SelectMode mode)
	{
		HandshakeSession channel = securitySocket;
		if (channel == null)
			return implementationSocket.Poll(microSeconds, mode);

		while (true)
		{
			if (channel.ApplicationDataLength > 0)
				return true;

			if (!channel.IsEncrypting)
			{
				// A closed session counts as ready so that the next read can report the end of
				// data instead of the caller waiting.
				if (channel.ConnectionStateValue == TlsVersion2.Closed)
					return true;

				if (!implementationSocket.Poll(microSeconds, mode))
					return false;
			}

			// Reads one more TLS record and blocks until it is processed. When IsEncrypting is
			// set, this happens without polling first.
			TaskExtensions2.WaitFirstException(channel.ReceiveRecordAsync());
		}
	}

	bool ITimedStream.Poll(int microSeconds)
	{
		return Poll(microSeconds, SelectMode.SelectRead);
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	[Obsolete("SessionID property has been deprecated and will be removed. Use the Session property instead.", true)]
	[Browsable(false)]
	public string SessionId
	{
		get
		{
			HandshakeSession channel = this.securitySocket;
			return (channel != null ? channel.SessionIdText : null);
		}
	}

	/// <summary>
	/// Gets the negotiated session.
	/// </summary>
	public TlsSession Session
	{
		get
		{
			HandshakeSession channel = this.securitySocket;
			return (channel != null ? channel.GetOrCreateSession() : null);
		}
	}

	/// <summary>
	/// Gets the negotiated cipher suite.
	/// </summary>
	public TlsCipher Cipher
	{
		get
		{
			HandshakeSession channel = this.securitySocket;
			return (channel != null ? channel.Cipher : TlsCipher.None);
		}
	}

	public CertificateChain LocalCertificates
	{
		get
		{
			HandshakeSession channel = this.securitySocket;
			return (channel != null ? channel.ServerCertificateChain : null);
		}
	}

	public CertificateChain RemoteCertificates
	{
		get
		{
			HandshakeSession channel = this.securitySocket;
			return (channel != null ? channel.PeerCertificateChain : null);
		}
	}

	/// <summary>
	/// Determines whether the object has a security channel.
	/// </summary>
	public bool HasSession
	{
		get { return this.securitySocket != null; }
	}

	public KeyUsage Mode
	{
		get { return this.configuration.HandshakeMode; }
	}

	public AuthState ConnectionPolicy
	{
		get { return AuthState.None; }
	}

	public TlsSettings Options
	{
		get { return this.configuration; }
		set
		{
			// Settings cannot be replaced once the current ones are frozen.
			if (this.configuration.IsFrozen)
				throw new InvalidOperationException(StringLookup.GetString(724));

			// A null value resets to default settings.
			if (value == null)
				value = new TlsSettings();

			// A frozen instance is cloned rather than stored directly.
			if (value.IsFrozen)
				this.configuration = value.Clone();
			else
				this.configuration = value;
		}
	}

	/// <summary>
	/// Builds and writes one log line for a debug event. It is called only when a log writer is set
	/// at Info level or below.
	/// </summary>
	private void LogDebugInfo(TlsDebugEventType e, ProxyType2 c, SslVersion g)
	{
		// The high 16 bits of the event value hold its group. For example, 65537 gives group 1.
		TlsDebugEventGroup group = (TlsDebugEventGroup)((int)e >> 16);
		StringBuilder sb = new StringBuilder();

		switch (group)
		{
		case TlsDebugEventGroup.Alert:
			sb.Append(StringLookup.GetString(651));
			break;
		case TlsDebugEventGroup.Info:
			sb.Append(StringLookup.GetString(644));
			break;
		case TlsDebugEventGroup.StateChange:
			// One specific state-change event writes the negotiated cipher and the session ID
			// bytes instead. Every other state-change event writes nothing.
			if ((int)e == 200706)
			{
				logWriter.Write(LogLevel.Info, typeof(TlsSocket3), implementationSocket.GetHashCode(), StringLookup.GetString(28292),
					StringUtilities.Format(StringLookup.GetString(702), new object[] { this.Cipher }));
				byte[] dataFragment = this.securitySocket.SessionId;
				logWriter.Write(LogLevel.Verbose, typeof(TlsSocket3), implementationSocket.GetHashCode(), StringLookup.GetString(28292),
					StringLookup.GetString(856), dataFragment, 0, dataFragment.Length);
			}
			// State-change events always return here and never reach the generic "group:event"
			// line below.
			return;
		}

		sb.Append(GetName(group));
		sb.Append(':');
		sb.Append(GetName(e));

		// A direction text is appended only for the two ProxyType2 values listed. Any other value
		// leaves the line without it.
		switch (c)
		{
		case ProxyType2.ClientOrServer:
			sb.Append(StringLookup.GetString(843));
			break;
		case ProxyType2.ServerOrClient:
			sb.Append(StringLookup.GetString(832));
			break;
		}

		// Events at level StateChange are logged as Info and all others as Debug. The log source
		// ID is LogId, not the socket's hash code used above.
		logWriter.Write(g == SslVersion.StateChange ? LogLevel.Info : LogLevel.Debug, typeof(TlsSocket3), LogId, StringLookup.GetString(28292), sb.ToString());
	}

	/// <summary>
	/// Maps a group to display text. Unknown groups get a prefix followed by the numeric group.
	/// </summary>
	private static string GetName(TlsDebugEventGroup group)
	{
		switch (group)
		{
		case TlsDebugEventGroup.Info:
			return StringLookup.GetString(881);
		case TlsDebugEventGroup.HandshakeMessage:
			return StringLookup.GetString(876);
		case TlsDebugEventGroup.Alert:
			return StringLookup.GetString(795);
		case TlsDebugEventGroup.StateChange:
			return StringLookup.GetString(789);
		case TlsDebugEventGroup.CipherSpec:
			return StringLookup.GetString(777);
		default:
			return string.Concat(StringLookup.GetString(830), group);
		}
	}

	private static string GetName(TlsDebugEventType type)
	{
		// Raw values 1, 2 and 4 are matched before the named members. If a named member shares one
		// of these values, the text from this first switch wins.
		switch ((int)type)
		{
		case 1:
			return StringLookup.GetString(824);
		case 2:
			return StringLookup.GetString(802);
		case 4:
			return StringLookup.GetString(975);
		}

		switch (type)
		{
		case TlsDebugEventType.HelloRequest:
			return StringLookup.GetString(1019);
		case TlsDebugEventType.ClientHello:
			return StringLookup.GetString(1964);
		case TlsDebugEventType.ServerHello:
			return StringLookup.GetString(64);
		case TlsDebugEventType.Certificate:
			return StringLookup.GetString(167);
		case TlsDebugEventType.ServerKeyExchange:
			return StringLookup.GetString(374);
		case TlsDebugEventType.CertificateRequest:
			return StringLookup.GetString(329);
		case TlsDebugEventType.ServerHelloDone:
			return StringLookup.GetString(1006);
		case TlsDebugEventType.CertificateVerify:
			return StringLookup.GetString(347);
		case TlsDebugEventType.ClientKeyExchange:
			return StringLookup.GetString(926);
		case TlsDebugEventType.Finished:
			return StringLookup.GetString(908);
		case TlsDebugEventType.UnknownHandshakeMessage:
			return StringLookup.GetString(899);
		case TlsDebugEventType.Alert:
			return StringLookup.GetString(795);
		case TlsDebugEventType.Negotiating:
			return StringLookup.GetString(939);
		case TlsDebugEventType.Secured:
			return StringLookup.GetString(3167);
		case TlsDebugEventType.Closed:
			return StringLookup.GetString(3159);
		case TlsDebugEventType.ChangeCipherSpec:
			return StringLookup.GetString(3152);
		default:
			return string.Concat(StringLookup.GetString(3199), type);
		}
	}

	/// <summary>
	/// Gets or sets the trace level for internally subscribed events.
	/// </summary>
	[Browsable(false)]
	[Obsolete("TlsDebug event API has been deprecated and will be removed. Use LogWriter instead.", false)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	public SslVersion DebugLevel
	{
		get { return internalLogLevel; }
		set { internalLogLevel = value; }
	}

	/// <summary>
	/// Invokes the debug event.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Browsable(false)]
	[Obsolete("TlsDebug event API has been deprecated and will be removed. Use LogWriter instead.", true)]
	protected virtual void OnDebugEvent(TlsDebugEventArgs e)
	{
		EventHandler<TlsDebugEventArgs> listeners = DebugEventInternal;
		if (listeners != null)
			listeners(this, e);
	}

	internal void RaiseDebugEvent(TlsDebugEventType e, ProxyType2 c, SslVersion g)
	{
		// Logging happens regardless of DebugLevel. Only event delivery below is filtered by it.
		if (logWriter != null && logWriter.Level <= LogLevel.Info)
		{
			LogDebugInfo(e, c, g);
		}

		// A greater level value is filtered out. With the default StateChange, only events at
		// StateChange or lower are raised.
		if (g > internalLogLevel)
			return;

		// Copying the delegate first means an unsubscribe between the null check and the call
		// cannot make the call fail.
		EventHandler<TlsDebugEventArgs> debugListener = DebugEventInternal;
		if (debugListener == null)
			return;

		TlsDebugEventArgs d = new TlsDebugEventArgs(e, c, g);
		debugListener(this, d);
	}

	internal void RaiseDebugEventFragment(TlsDebugEventType e, ProxyType2 c, SslVersion g, Fragment f)
	{
		if (logWriter != null && logWriter.Level <= LogLevel.Info)
		{
			LogDebugInfo(e, c, g);
		}

		if (g > internalLogLevel)
			return;

		EventHandler<TlsDebugEventArgs> debugListener = DebugEventInternal;
		if (debugListener == null)
			return;

		TlsDebugEventArgs d = new TlsDebugEventArgs(e, c, g, f);
		debugListener(this, d);
	}

	internal void RaiseDebugEventBuffer(TlsDebugEventType e, ProxyType2 c, SslVersion g, byte[] data, int offset, int count)
	{
		if (logWriter != null && logWriter.Level <= LogLevel.Info)
		{
			LogDebugInfo(e, c, g);
		}

		if (g > internalLogLevel)
			return;

		EventHandler<TlsDebugEventArgs> debugListener = DebugEventInternal;
		if (debugListener == null)
			return;

		TlsDebugEventArgs d = new TlsDebugEventArgs(e, c, g, data, offset, count);
		debugListener(this, d);
	}

	/// <summary>
	/// Creates new instance.
	/// </summary>
	public TlsSocket()
		: this(new ProxiedSocket())
	{
	}

	/// <summary>
	/// Creates new instance with a specific address family.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Browsable(false)]
	public TlsSocket(AddressFamily af)
		: this()
	{
	}

	/// <summary>
	/// Initializes the class around the specified <see cref="Socket"/> instance.
	/// </summary>
	public TlsSocket(Socket socket)
		: this(new ProxiedSocket(socket))
	{
		// These checks run after the chained constructor has already wrapped the socket. A stream,
		// blocking TCP socket is required.
		if (socket.SocketType != SocketType.Stream)
			throw new ArgumentException(StringLookup.GetString(19720), StringLookup.GetString(26998));
		else if (!socket.Blocking)
			throw new ArgumentException(StringLookup.GetString(19749), StringLookup.GetString(26998));
		else if (socket.ProtocolType != ProtocolType.Tcp)
			throw new ArgumentException(StringLookup.GetString(19965), StringLookup.GetString(26998));
	}

	/// <summary>
	/// Starts with fresh default settings and no session. A null socket is accepted, and LogId then
	/// falls back to this object's own hash code.
	/// </summary>
	public TlsSocket(ISocket socket)
	{
		this.implementationSocket = socket;
		this.configuration = new TlsSettings();
		this.LogId = this.implementationSocket == null
			? GetHashCode() : this.implementationSocket.GetHashCode();
	}

	public int Send(byte[] buffer)
	{
		return Send(buffer, 0, buffer.Length, SocketFlags.None);
	}

	public int Send(byte[] buffer, SocketFlags socketFlags)
	{
		return Send(buffer, 0, buffer.Length, socketFlags);
	}

	public int Send(byte[] buffer, int size, SocketFlags socketFlags)
	{
		return Send(buffer, 0, size, socketFlags);
	}

	public int Send(byte[] buffer, int offset, int size)
	{
		return Send(buffer, offset, size, SocketFlags.None);
	}

	public int Send(ArraySegment<byte> segment)
	{
		return Send(segment.Array, segment.Offset, segment.Count, SocketFlags.None);
	}

	public int Receive(byte[] buffer)
	{
		return Receive(buffer, 0, buffer.Length, SocketFlags.None);
	}

	public int Receive(byte[] buffer, SocketFlags socketFlags)
	{
		return Receive(buffer, 0, buffer.Length, socketFlags);
	}

	public int Receive(byte[] buffer, int size, SocketFlags socketFlags)
	{
		return Receive(buffer, 0, size, socketFlags);
	}

	public int Receive(byte[] buffer, int offset, int size)
	{
		return Receive(buffer, offset, size, SocketFlags.None);
	}

	public int Receive(ArraySegment<byte> segment)
	{
		return Receive(segment.Array, segment.Offset, segment.Count, SocketFlags.None);
	}

	public void Handshake()
	{
		TaskExtensions2.WaitFirstException(OpenSessionAsync());
	}

	public void Renegotiate()
	{
		HandshakeSession channel = securitySocket;
		if (channel == null)
			throw new InvalidOperationException(StringLookup.GetString(3194));

		TaskExtensions2.WaitFirstException(channel.ShutdownAsync());
	}

	/// <summary>
	/// The field is cleared before the null check, so afterwards the socket always has no session.
	/// Later sends and receives use the plain transport.
	/// </summary>
	public void ReleaseLayers()
	{
		HandshakeSession channel = securitySocket;
		securitySocket = null;
		if (channel == null)
			throw new InvalidOperationException(StringLookup.GetString(3194));

		TaskExtensions2.WaitFirstException(channel.CloseAsync());
	}

	public ILogWriter LogWriter
	{
		get { return logWriter; }
		set
		{
			this.logWriter = value;
			HandshakeSession channel = securitySocket;
			if (channel != null)
				channel.LogWriter = value;
		}
	}

	public ISocketFactory SocketFactory
	{
		get { return socketFactory; }
	}

	public void Connect(EndPoint remoteEP)
	{
		// Only IP endpoints provide a host name, namely the address text. Any other endpoint
		// clears the name passed to a later handshake.
		IPEndPoint ipEndPoint = remoteEP as IPEndPoint;
		if (ipEndPoint != null && ipEndPoint.Address != null)
			implicitTargetHostName = ipEndPoint.Address.ToString();
		else
			implicitTargetHostName = null;

		implementationSocket.Connect(remoteEP);
	}

	public void Connect(string serverName, int serverPort)
	{
		// The name is stored exactly as given and used as the target host when the handshake
		// starts.
		implicitTargetHostName = serverName;
		implementationSocket.Connect(serverName, serverPort);
	}

	public IAsyncResult BeginConnect(EndPoint remoteEP, AsyncCallback callback, object state)
	{
		IPEndPoint ipEndPoint = remoteEP as IPEndPoint;
		if (ipEndPoint != null && ipEndPoint.Address != null)
			implicitTargetHostName = ipEndPoint.Address.ToString();
		else
			implicitTargetHostName = null;

		return BaseSocket.BeginConnect(remoteEP, callback, state);
	}

	public IAsyncResult BeginConnect(string serverName, int serverPort, AsyncCallback callback, object state)
	{
		implicitTargetHostName = serverName;
		return BaseSocket.BeginConnect(serverName, serverPort, callback, state);
	}

	public void EndConnect(IAsyncResult asyncResult)
	{
		BaseSocket.EndConnect(asyncResult);
	}

	public EndPoint GetRemoteEndPoint(ISocket controlSocket)
	{
		// A TlsSocket control socket is unwrapped to its inner socket before being passed down to
		// the base socket.
		TlsSocket tlsSocket = controlSocket as TlsSocket;
		if (tlsSocket != null)
			controlSocket = tlsSocket.implementationSocket;

		return BaseSocket.GetRemoteEndPoint(controlSocket);
	}

	public IAsyncResult BeginAccept(ISocket controlSocket, AsyncCallback callback, object state)
	{
		TlsSocket tlsSocket = controlSocket as TlsSocket;
		if (tlsSocket != null)
			controlSocket = tlsSocket.implementationSocket;

		return BaseSocket.BeginAccept(controlSocket, callback, state);
	}

	public EndPoint EndAccept(IAsyncResult asyncResult)
	{
		return BaseSocket.EndAccept(asyncResult);
	}

	/// <summary>
	/// The accepted peer is wrapped in a new TlsSocket with default settings, no session and no
	/// transport. Timeout and log writer are not copied.
	/// </summary>
	public ISocket GetPeer()
	{
		ISocket peer = BaseSocket.GetPeer();
		return new TlsSocket(peer);
	}

	public IAsyncResult BeginDisconnect(AsyncCallback callback, object state)
	{
		return BaseSocket.BeginDisconnect(callback, state);
	}

	public ISocket EndDisconnect(IAsyncResult asyncResult)
	{
		ISocket peer = BaseSocket.EndDisconnect(asyncResult);
		return new TlsSocket(peer);
	}

	/// <summary>
	/// Blocks until the whole buffer has been handed to the session or transport, then reports the
	/// requested size.
	/// </summary>
	public int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags)
	{
		Task task = SendAsync(buffer, offset, size, socketFlags);
		TaskExtensions2.WaitFirstException(task);
		return size;
	}

	/// <summary>
	/// Wraps the blocking Receive in a Begin/End pair. EndReceive returns its byte count or raises
	/// its exception.
	/// </summary>
	public IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
	{
		return CompletedTasks.BeginInvoke<int>(() => Receive(buffer, offset, size, socketFlags), callback, state);
	}

	public int EndReceive(IAsyncResult asyncResult)
	{
		return CompletedTasks.EndInvoke<int>(asyncResult);
	}

	/// <summary>
	/// Blocks on the task, then returns the number of bytes it read.
	/// </summary>
	public int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags)
	{
		Task<int> task = ReceiveAsync(buffer, offset, size, socketFlags);
		TaskExtensions2.WaitFirstException(task);
		return task.Result;
	}

	/// <summary>
	/// Reads from the session only, with the caller choosing readFully. Unlike ReceiveAsync, no
	/// Timeout wrapper is applied.
	/// </summary>
	internal int ReceiveRaw(byte[] buffer, int offset, int size, bool readFully)
	{
		HandshakeSession channel = securitySocket;
		if (channel == null)
			throw new InvalidOperationException(StringLookup.GetString(3097));

		return channel.ReadAsyncInternal(buffer, offset, size, readFully).Result;
	}

	public IAsyncResult BeginSend(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
	{
		return CompletedTasks.BeginInvoke<int>(() => Send(buffer, offset, size, socketFlags), callback, state);
	}

	public int EndSend(IAsyncResult asyncResult)
	{
		return CompletedTasks.EndInvoke<int>(asyncResult);
	}

	/// <summary>
	/// Returns null when there is no session or the key is not a string. Two string keys return the
	/// session's pending read and write cipher handles.
	/// </summary>
	public object GetService(object serviceType)
	{
		HandshakeSession channel = securitySocket;
		if (channel == null)
			return null;

		string key = serviceType as string;
		if (key != null)
		{
			if (key == StringLookup.GetString(3293))
				return channel.PendingReadCipher.Handle;
			if (key == StringLookup.GetString(3277))
				return channel.PendingWriteCipher.Handle;
		}

		return null;
	}

	/// <summary>
	/// Writes the log entry at default(LogLevel). With a session, the session's socket shutdown is
	/// awaited. Without one, only the wrapped socket is shut down.
	/// </summary>
	public void Shutdown(SocketShutdown how)
	{
		HandshakeSession channel = securitySocket;
		if (LogWriter != null)
			LogWriter.Write(default(LogLevel), typeof(TlsSocket3), LogId, StringLookup.GetString(28292), StringLookup.GetString(3324));

		if (channel != null)
		{
			DelegateExtensions.InvokeSafelyAsync<SocketShutdown>(channel.ShutdownSocketAsync, how).Wait();
			return;
		}

		DelegateExtensions.InvokeSafely(() => implementationSocket.Shutdown(how));
	}

	/// <summary>
	/// Close runs only once. With a channel it is reset; without one the transport set through
	/// SetTransport is disposed, or, if none was set, the wrapped socket (if any) is closed.
	/// </summary>
	public void Close()
	{
		// The flag is set before any cleanup, so a second or reentrant call returns at once, even
		// if the cleanup below throws.
		if (isClosed)
			return;

		isClosed = true;

		HandshakeSession channel = securitySocket;
		// The field is cleared before the session is reset, so other members see no session from
		// this point on.
		securitySocket = null;
		if (channel != null)
			TaskExtensions2.WaitFirstException(channel.ResetAsync());
		else if (internalSocket != null)
			internalSocket.Dispose();
		else if (implementationSocket != null)
			implementationSocket.Close();
	}

	public void Dispose()
	{
		Close();
	}

	internal IConnection Transport
	{
		get { return this.internalSocket; }
	}

	internal TlsSocket3 LogSource
	{
		get { return this.internalOptions; }
		set { this.internalOptions = value; }
	}

	/// <summary>
	/// Nothing is checked here. Set it before plain I/O or a handshake, because both read this
	/// field.
	/// </summary>
	public void SetTransport(IConnection socket)
	{
		this.internalSocket = socket;
	}

	public async Task HandshakeAsync()
	{
		await TaskExtensions2.ConfigureAwait(OpenSessionAsync(), false);
	}

	public async Task<int> ReceiveAsync(ArraySegment<byte> segment)
	{
		return await TaskExtensions2.ConfigureAwait2(ReceiveAsync(segment.Array, segment.Offset, segment.Count, SocketFlags.None), false);
	}

	public async Task<int> SendAsync(ArraySegment<byte> segment)
	{
		await TaskExtensions2.ConfigureAwait(SendAsync(segment, SocketFlags.None), false);
		return segment.Count;
	}

	public async Task CloseAsync()
	{
		HandshakeSession channel = securitySocket;
		if (LogWriter != null)
			LogWriter.Write(default(LogLevel), typeof(TlsSocket3), LogId, StringLookup.GetString(28292), StringLookup.GetString(3324));

		if (channel != null)
			await TaskExtensions2.ConfigureAwait(DelegateExtensions.SwallowAsync(channel.ReadApplicationDataAsync), false);
		else
			await TaskExtensions2.ConfigureAwait(DelegateExtensions.SwallowAsync(((IAsyncReader)internalSocket).CloseAsync2), false);
	}

	private Task OpenSessionAsync()
	{
		HandshakeSession channel = securitySocket;
		if (channel != null)
			throw new InvalidOperationException(StringLookup.GetString(3226));

		// The settings are replaced with a read-only form before the session receives them.
		this.configuration = this.configuration.AsReadOnly();

		IConnection transport = internalSocket;
		// When the settings configure a transport, the raw transport is wrapped in a buffer built
		// from them.
		if (configuration.HasTransport)
			transport = StreamExtensions3.WrapWithBuffer(internalSocket, configuration.Transport.Buffer);

		// A server with a nonzero CertificateSelector needs at least one acceptable certificate
		// authority. A null or empty list throws before any session exists.
		if (configuration.HandshakeMode == KeyUsage.Server &&
			configuration.CertificateSelector != 0)
		{
			if (configuration.AcceptableCertificateAuthorities == null ||
				configuration.AcceptableCertificateAuthorities.Length == 0)
				throw new InvalidOperationException(StringLookup.GetString(3263));
		}

		// The field is set before the handshake task starts, so a second call throws and the
		// properties report this session.
		this.securitySocket = channel = new HandshakeSession(this, transport, configuration, implicitTargetHostName);
		// Timeout and log writer are copied here, because their setters update only a session that
		// already exists.
		channel.Timeout = this.timeout;
		channel.LogWriter = this.logWriter;

		return channel.ShutdownAsync();
	}

	private Task<int> ReceiveAsync(byte[] buffer, int offset, int size, SocketFlags socketFlags)
	{
		return ReceiveAsync(new ArraySegment<byte>(buffer, offset, size), socketFlags);
	}

	private Task<int> ReceiveAsync(ArraySegment<byte> segment, SocketFlags socketFlags)
	{
		HandshakeSession channel = securitySocket;
		// Plain reads pass the Timeout property, which gives -1 for infinite. The session gets the
		// raw field, which is int.MaxValue.
		if (channel == null)
			return StreamExtensions2.ReadSegmentAsync((IAsyncSource)internalSocket, segment, Timeout);
		else
			return TaskExtensions2.WithTimeout<int>(channel.ReadAsyncInternal(segment.Array, segment.Offset, segment.Count, false), Timeout);
	}

	private Task SendAsync(byte[] buffer, int offset, int size, SocketFlags socketFlags)
	{
		return SendAsync(new ArraySegment<byte>(buffer, offset, size), socketFlags);
	}

	/// <summary>
	/// Without a session, bytes go to the transport as they are. With one, they are written through
	/// the session. Both paths use the Timeout property.
	/// </summary>
	private Task SendAsync(ArraySegment<byte> segment, SocketFlags socketFlags)
	{
		HandshakeSession channel = securitySocket;
		if (channel == null)
			return StreamExtensions2.WriteMemoryAsync(internalSocket, (Segment<byte>)segment, Timeout);
		else
			return TaskExtensions2.WithTimeout2(channel.WriteAsync2(segment.Array, segment.Offset, segment.Count), Timeout);
	}

	/// <summary>
	/// Creates default TlsSockets, each wrapping a new ProxiedSocket.
	/// </summary>
	private class DefaultSocketFactory : ISocketFactory
	{
		public ISocket CreateSocket()
		{
			return new TlsSocket();
		}
	}
}
