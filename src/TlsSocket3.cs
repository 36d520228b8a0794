/*
 * Wraps a base socket in a TLS adapter that offers synchronous, Begin/End and task-based socket
 * operations; each one checks for disposal, validates its arguments and forwards to whichever
 * secure connection is current in m_socketCurrent. The constructor builds one lazily opened
 * transport, shared by every secure socket created later, and a single client-side or server-side
 * TlsSocket2 as the first current connection. OpenChannel or NegotiateAsync must then run once:
 * they resolve settings, pick the connection for the handshake and run it. A TlsSocket4 is picked
 * when SupportsTls13Session allows it, otherwise the client or server socket. A handshake alert
 * wrapping a DowngradeException moves to the client socket and retries, and disposal closes the
 * current connection with the transport disabled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Rebex;
using Rebex.Net;
using Rebex.Security.Certificates;

/// <summary>
/// The adapter owns at most one TlsSocket2 per role, plus possibly a TlsSocket4. Every forwarded
/// call goes through m_socketCurrent, so code that replaces that field changes where all later
/// calls land.
/// </summary>
internal class TlsSocket3 : ITimedStream, IAsyncSocket, ISocket, IDisposable
{
	/// <summary>
	/// Error message returned on second call to negotiate.
	/// </summary>
	private const string ErrNegotiateCalledTwice = "Negotiate method must be called only once.";

	/// <summary>
	/// Exception message returned when IChannel is requested, but socket is not available.
	/// </summary>
	private const string ErrExceptionCouldNotConvertSocketToChannel = "Cannot convert ISocket/ProxySocket to the IChannel, because instance of the system .NET socket is not available.";

	/// <summary>
	/// Server-side secure socket.
	/// </summary>
	private TlsSocket2 m_socketServer;

	/// <summary>
	/// Client-side secure socket.
	/// </summary>
	private TlsSocket2 m_socketClient;

	/// <summary>
	/// Base socket instance passed to this instance.
	/// </summary>
	private readonly ISocket m_socket;

	/// <summary>
	/// Determines whether client or server secure socket will be created.
	/// </summary>
	private readonly bool m_isClient;

	/// <summary>
	/// Set while the underlying transport may be opened.
	/// </summary>
	private readonly AtomicFlag m_transportEnabled;

	/// <summary>
	/// Negotiate guard.
	/// </summary>
	private readonly AtomicFlag m_negotiate;

	/// <summary>
	/// Stream disposed guard.
	/// </summary>
	private readonly AtomicFlag m_dispose;

	/// <summary>
	/// Record processor for this connection.
	/// </summary>
	private readonly IRecordProcessor m_recordsFactory;

	/// <summary>
	/// Log writer for this instance.
	/// </summary>
	private readonly ScopedLogWriter m_logger;

	/// <summary>
	/// Socket that is currently used for reading and writing.
	/// </summary>
	private IAsyncDataConnection m_socketCurrent;

	/// <summary>
	/// Transport shared by the secure sockets.
	/// </summary>
	private readonly IConnection m_transport;

	/// <summary>
	/// Unique ID of this instance.
	/// </summary>
	private readonly int m_negotiationId;

	/// <summary>
	/// Text returned by ToString.
	/// </summary>
	private readonly string m_description;

	/// <summary>
	/// List of TlsDebug event delegates.
	/// </summary>
	private readonly List<EventHandler<TlsDebugEventArgs>> m_tlsDebugs;

	/// <summary>
	/// Counter of created instances.
	/// </summary>
	private static int __negotiationId;

	/// <summary>
	/// Names the protocol being left in the log line that HandleDowngrade writes when it switches
	/// protocols.
	/// </summary>
	private readonly string m_tls13Name = TlsCipher.GetProtocolName(TlsProtocol.TLS13);

	/// <summary>
	/// Internal socket factory.
	/// </summary>
	private static readonly ISocketFactory DefaultSocketFactory = new ChannelSocketFactory();

	/// <summary>
	/// Passes Flags.Stopped as the isClient argument and uses the shared TlsSession2 record
	/// processor.
	/// </summary>
	public TlsSocket3(ISocket socket)
		: this(socket, Flags.Stopped, TlsSession2.Instance)
	{
	}

	internal TlsSocket3(ISocket socket, bool isClient, IRecordProcessor recordsFactory)
	{
		CoreUtilities.ThrowIfNull(socket, StringLookup.GetString(26998));
		CoreUtilities.ThrowIfNull(recordsFactory, StringLookup.GetString(6847));

		// Interlocked.Increment gives each instance a distinct id even under concurrent
		// construction; the first instance gets 1. The id feeds both the description and the
		// logger scope.
		m_negotiationId = Interlocked.Increment(ref __negotiationId);
		m_description = StringUtilities.Format(StringLookup.GetString(6824), new object[] { GetType().Name, m_negotiationId });

		m_socket = socket;
		m_isClient = isClient;
		m_recordsFactory = recordsFactory;
		m_transportEnabled = new AtomicFlag();
		// The flag starts set so that the lazy transport may open on first use; Dispose clears it
		// for a moment while closing.
		m_transportEnabled.TrySet();
		m_negotiate = new AtomicFlag();
		m_dispose = new AtomicFlag();

		// The transport is created before any secure socket, because each TlsSocket2 receives it
		// through SetOwnedStream and all of them share it.
		m_transport = CreateTransport(socket, m_transportEnabled);

		// The two branches differ only in which field receives the new socket; the logger is built
		// the same way in both.
		if (isClient)
		{
			var clientSecureSocket = new TlsSocket2(socket);
			clientSecureSocket.AdapterSocket = this;
			m_socketClient = clientSecureSocket;
			m_socketClient.SetOwnedStream(m_transport);
			m_socketCurrent = m_socketClient;
			m_logger = new ScopedLogWriter(GetType(), m_negotiationId, (ILogWriter)null);
		}
		else
		{
			var serverSecureSocket = new TlsSocket2(socket);
			serverSecureSocket.AdapterSocket = this;
			m_socketServer = serverSecureSocket;
			m_socketServer.SetOwnedStream(m_transport);
			m_socketCurrent = m_socketServer;
			m_logger = new ScopedLogWriter(GetType(), m_negotiationId, (ILogWriter)null);
		}

		((IDataConnection)m_socketCurrent).LogWriter = m_logger;
		// Handlers added later through LogWritten are kept here so that sockets created afterwards
		// by CreateClientSocket or CreateServerSocket receive them too.
		m_tlsDebugs = new List<EventHandler<TlsDebugEventArgs>>();
	}

	public TlsSocket3()
		: this(new ProxiedSocket())
	{
	}

	/// <summary>
	/// The address family is ignored; this behaves exactly like the parameterless constructor.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Browsable(false)]
	public TlsSocket3(AddressFamily addressFamily)
		: this()
	{
	}

	public TlsSocket3(Socket socket)
		: this(new SocketWrapper(socket))
	{
		// These checks run after the chained constructor has already wrapped the socket and built
		// the secure socket. A non-stream, non-blocking or non-TCP socket therefore throws only
		// after that setup.
		if (socket.SocketType != SocketType.Stream)
		{
			throw new ArgumentException(StringLookup.GetString(19720), StringLookup.GetString(26998));
		}
		if (!socket.Blocking)
		{
			throw new ArgumentException(StringLookup.GetString(19749), StringLookup.GetString(26998));
		}
		if (socket.ProtocolType != ProtocolType.Tcp)
		{
			throw new ArgumentException(StringLookup.GetString(19965), StringLookup.GetString(26998));
		}
	}

	/// <summary>
	/// Lets internal callers choose the role that the public Socket constructor fixes through
	/// Flags.Stopped.
	/// </summary>
	internal TlsSocket3(Socket socket, bool isClient)
		: this(new SocketWrapper(socket), isClient, TlsSession2.Instance)
	{
	}

	internal event EventHandler<TlsDebugEventArgs> LogWritten
	{
		add
		{
			// Handlers attach only to m_socketServer and m_socketClient, whichever of them exist;
			// AssignDebugHandler skips the null one.
			m_tlsDebugs.Add(value);
			AssignDebugHandler(m_socketServer, value);
			AssignDebugHandler(m_socketClient, value);
		}
		remove
		{
			m_tlsDebugs.Remove(value);
			UnassignDebugHandler(m_socketServer, value);
			UnassignDebugHandler(m_socketClient, value);
		}
	}

	[Browsable(false)]
	[Obsolete("TlsDebug event API has been deprecated and will be removed. Use LogWriter instead.", true)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	public event EventHandler<TlsDebugEventArgs> TlsDebug
	{
		add
		{
			// Forwards to LogWritten, so the handler list and the attached sockets stay in step.
			LogWritten += value;
		}
		remove
		{
			LogWritten -= value;
		}
	}

	public SocketState GetState()
	{
		ThrowIfDisposed();
		return ((IDataConnection)m_socketCurrent).GetState();
	}

	public bool Poll(int microSeconds, SelectMode mode)
	{
		ThrowIfDisposed();
		return ((IDataConnection)m_socketCurrent).Poll(microSeconds, mode);
	}

	/// <summary>
	/// Like the other socket operations below, this rejects a disposed instance and a null buffer
	/// before forwarding. After SelectSocket switches connections, the same call reaches the new
	/// one.
	/// </summary>
	public int Send(byte[] buffer)
	{
		ThrowIfDisposed();
		CoreUtilities.ThrowIfNull(buffer, StringLookup.GetString(20084));
		return ((IDataConnection)m_socketCurrent).Send(buffer);
	}

	public int Send(byte[] buffer, SocketFlags socketFlags)
	{
		ThrowIfDisposed();
		CoreUtilities.ThrowIfNull(buffer, StringLookup.GetString(20084));
		return ((IDataConnection)m_socketCurrent).Send(buffer, socketFlags);
	}

	public int Send(byte[] buffer, int count, SocketFlags socketFlags)
	{
		ThrowIfDisposed();
		// Offset is fixed at 0 here, so count is validated as a range starting at the beginning of
		// the buffer.
		CoreUtilities.ValidateBufferRangeDetailed(buffer, StringLookup.GetString(20084), 0, StringLookup.GetString(7007), count, StringLookup.GetString(7000));
		return ((IDataConnection)m_socketCurrent).Send(buffer, count, socketFlags);
	}

	public int Send(byte[] buffer, int offset, int count)
	{
		ThrowIfDisposed();
		CoreUtilities.ValidateBufferRangeDetailed(buffer, StringLookup.GetString(20084), offset, StringLookup.GetString(7007), count, StringLookup.GetString(7000));
		return ((IDataConnection)m_socketCurrent).Send(buffer, offset, count);
	}

	public int Send(ArraySegment<byte> buffer)
	{
		ThrowIfDisposed();
		CoreUtilities.ThrowIfArrayNull(buffer, StringLookup.GetString(20084));
		return ((IDataConnection)m_socketCurrent).Send(buffer);
	}

	public int Receive(byte[] buffer)
	{
		ThrowIfDisposed();
		CoreUtilities.ThrowIfNull(buffer, StringLookup.GetString(20084));
		return ((IDataConnection)m_socketCurrent).Receive(buffer);
	}

	public int Receive(byte[] buffer, SocketFlags socketFlags)
	{
		ThrowIfDisposed();
		CoreUtilities.ThrowIfNull(buffer, StringLookup.GetString(20084));
		return ((IDataConnection)m_socketCurrent).Receive(buffer, socketFlags);
	}

	public int Receive(byte[] buffer, int size, SocketFlags socketFlags)
	{
		ThrowIfDisposed();
		CoreUtilities.ValidateBufferRangeDetailed(buffer, StringLookup.GetString(20084), 0, StringLookup.GetString(7007), size, StringLookup.GetString(7000));
		return ((IDataConnection)m_socketCurrent).Receive(buffer, size, socketFlags);
	}

	bool ITimedStream.Poll(int microSeconds)
	{
		ThrowIfDisposed();
		// default(SelectMode) is SelectRead, so this timed poll checks readability only.
		return ((IDataConnection)m_socketCurrent).Poll(microSeconds, default(SelectMode));
	}

	public int Receive(byte[] buffer, int offset, int size)
	{
		ThrowIfDisposed();
		CoreUtilities.ValidateBufferRangeDetailed(buffer, StringLookup.GetString(20084), offset, StringLookup.GetString(7007), size, StringLookup.GetString(7000));
		return ((IDataConnection)m_socketCurrent).Receive(buffer, offset, size);
	}

	public int Receive(ArraySegment<byte> buffer)
	{
		ThrowIfDisposed();
		CoreUtilities.ThrowIfArrayNull(buffer, StringLookup.GetString(20084));
		return ((IDataConnection)m_socketCurrent).Receive(buffer);
	}

	/// <summary>
	/// ApplySettings runs before SelectSocket, so a configuration error surfaces as a TlsException
	/// before the negotiate guard is set and the call can be repeated. A second call that gets past
	/// ApplySettings throws in SelectSocket.
	/// </summary>
	public void OpenChannel()
	{
		ThrowIfDisposed();
		ApplySettings();
		SelectSocket();
		PerformHandshake();
	}

	public void Disconnect()
	{
		ThrowIfDisposed();
		// Clearing Settings.Transport removes the pair that HandleDowngrade may have stored before
		// renegotiating.
		ApplySettings();
		((IDataConnection)m_socketCurrent).Settings.Transport = null;
		((IDataConnection)m_socketCurrent).Renegotiate();
	}

	internal virtual void ApplySettings()
	{
		try
		{
			// Only ConfigurationException is converted, keeping its message; any other exception
			// from license resolution passes through unchanged.
			LicenseValidator.ResolveLicense(CreateSettings());
		}
		catch (ConfigurationException e)
		{
			throw new TlsException(e.Message);
		}
	}

	internal virtual ProviderInfo CreateSettings()
	{
		// Virtual, so a derived class can supply the ProviderInfo that ApplySettings resolves.
		return OptionsFactory.Create();
	}

	public void Flush()
	{
		// Flushing forwards to ReleaseLayers on the current connection.
		ThrowIfDisposed();
		((IDataConnection)m_socketCurrent).ReleaseLayers();
	}

	public void Connect(EndPoint remoteEP)
	{
		ThrowIfDisposed();
		CoreUtilities.ThrowIfNull(remoteEP, StringLookup.GetString(31698));
		((IDataConnection)m_socketCurrent).Connect(remoteEP);
	}

	public void Connect(string host, int port)
	{
		ThrowIfDisposed();
		// The host must be neither null nor whitespace, and the port must pass the range check,
		// before the current connection sees either.
		CoreUtilities.ThrowIfNullOrWhiteSpace(host, StringLookup.GetString(20150));
		CoreUtilities.ThrowIfPortOutOfRange(port, StringLookup.GetString(20139));
		((IDataConnection)m_socketCurrent).Connect(host, port);
	}

	public int Send(byte[] buffer, int offset, int count, SocketFlags socketFlags)
	{
		ThrowIfDisposed();
		CoreUtilities.ValidateBufferRangeDetailed(buffer, StringLookup.GetString(20084), offset, StringLookup.GetString(7007), count, StringLookup.GetString(7000));
		return ((IDataConnection)m_socketCurrent).Send(buffer, offset, count, socketFlags);
	}

	public int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags)
	{
		ThrowIfDisposed();
		CoreUtilities.ValidateBufferRangeDetailed(buffer, StringLookup.GetString(20084), offset, StringLookup.GetString(7007), size, StringLookup.GetString(7000));
		return ((IDataConnection)m_socketCurrent).Receive(buffer, offset, size, socketFlags);
	}

	public object ReadOption(object serviceType)
	{
		ThrowIfDisposed();
		// The service type is passed through unchanged; the result is whatever the current
		// connection returns from GetService.
		return ((IDataConnection)m_socketCurrent).GetService(serviceType);
	}

	public void Shutdown(SocketShutdown how)
	{
		ThrowIfDisposed();
		((IDataConnection)m_socketCurrent).Shutdown(how);
	}

	/// <summary>
	/// Closes the current connection and releases all secure socket resources.
	/// </summary>
	public void Close()
	{
		// Close and Dispose are the same operation, so calling both is harmless.
		Dispose();
	}

	/// <summary>
	/// Disposes the instance and releases the underlying socket.
	/// </summary>
	public void Dispose()
	{
		Dispose(true);
	}

	/// <summary>
	/// This method releases the resources used by the current instance.
	/// </summary>
	/// <param name="disposing">Value indicating whether this method is called explicitly (true).</param>
	protected virtual void Dispose(bool disposing)
	{
		// TrySet succeeds only for the first caller, so repeated Dispose calls do nothing, and a
		// call with disposing false releases nothing.
		if (disposing && m_dispose.TrySet())
		{
			try
			{
				// With the flag cleared, a transport that was never opened would go through
				// CreateChannel's disabled path. That path closes the base socket and yields a
				// NullConnection instead of opening a channel.
				m_transportEnabled.TryClear();
				IAsyncDataConnection socket = m_socketCurrent;
				((IDataConnection)socket).Close();
				m_transportEnabled.TrySet();

				// The ReferenceEquals checks skip the socket that was already closed as current,
				// so no connection is closed twice.
				if (m_socketServer != null && !ReferenceEquals(m_socketCurrent, m_socketServer))
				{
					m_socketServer.Close();
				}

				if (m_socketClient != null && !ReferenceEquals(m_socketCurrent, m_socketClient))
				{
					m_socketClient.Close();
				}
			}
			catch (Exception e)
			{
				// Errors from closing are logged, not thrown. If the first Close throws, the
				// remaining sockets are not closed and the transport flag stays cleared.
				m_logger.Write(LogLevel.Error, StringLookup.GetString(881), e.ToString());
			}
		}
	}

	/// <summary>
	/// Throws an ObjectDisposedException if the instance has already been disposed.
	/// </summary>
	protected void ThrowIfDisposed()
	{
		// Only the dispose flag is checked, so members that skip this call, such as ChannelLogger
		// and ToString, keep working after disposal.
		if (m_dispose.IsSet)
		{
			throw new ObjectDisposedException(GetType().Name);
		}
	}

	public Socket UnderlyingSocket
	{
		get
		{
			ThrowIfDisposed();
			// Returns what the current connection reports, which may change after SelectSocket
			// switches connections.
			return ((IDataConnection)m_socketCurrent).Socket;
		}
	}

	public int Timeout
	{
		get
		{
			ThrowIfDisposed();
			return ((IDataConnection)m_socketCurrent).Timeout;
		}
		set
		{
			ThrowIfDisposed();
			((IDataConnection)m_socketCurrent).Timeout = value;
		}
	}

	public EndPoint LocalEndPoint
	{
		get
		{
			ThrowIfDisposed();
			return ((IDataConnection)m_socketCurrent).LocalEndPoint;
		}
	}

	public EndPoint RemoteEndPoint
	{
		get
		{
			ThrowIfDisposed();
			return ((IDataConnection)m_socketCurrent).RemoteEndPoint;
		}
	}

	public ConnectionEndPoints EndPoints
	{
		get
		{
			ThrowIfDisposed();
			return ((IDataConnection)m_socketCurrent).EndPoints;
		}
	}

	public bool IsConnected
	{
		get
		{
			ThrowIfDisposed();
			return ((IDataConnection)m_socketCurrent).IsConnected;
		}
	}

	public TlsSession Session
	{
		get
		{
			ThrowIfDisposed();
			return ((IDataConnection)m_socketCurrent).Session;
		}
	}

	public TlsCipher Cipher
	{
		get
		{
			ThrowIfDisposed();
			return ((IDataConnection)m_socketCurrent).Cipher;
		}
	}

	public CertificateChain LocalCertificates
	{
		get
		{
			ThrowIfDisposed();
			// Always maps to ServerCertificateChain, whatever the role; RemoteCertificates
			// likewise always maps to ClientCertificateChain.
			return ((IDataConnection)m_socketCurrent).ServerCertificateChain;
		}
	}

	public CertificateChain RemoteCertificates
	{
		get
		{
			ThrowIfDisposed();
			return ((IDataConnection)m_socketCurrent).ClientCertificateChain;
		}
	}

	public bool IsSecure
	{
		get
		{
			ThrowIfDisposed();
			return ((IDataConnection)m_socketCurrent).IsSecure;
		}
	}

	public KeyUsage ConnectionState
	{
		get
		{
			ThrowIfDisposed();
			// Exposes the connection's Mode; AlertState below exposes ExchangeMode in the same
			// way.
			return ((IDataConnection)m_socketCurrent).Mode;
		}
	}

	public AuthState AlertState
	{
		get
		{
			ThrowIfDisposed();
			return ((IDataConnection)m_socketCurrent).ExchangeMode;
		}
	}

	public TlsSettings SecurityParameters
	{
		get
		{
			ThrowIfDisposed();
			// Reads and writes go through virtual helpers, so a derived class can redirect where
			// settings are stored.
			return GetSecurityParameters();
		}
		set
		{
			ThrowIfDisposed();
			SetSecurityParameters(value);
		}
	}

	internal virtual void SetSecurityParameters(TlsSettings value)
	{
		((IDataConnection)m_socketCurrent).Settings = value;
	}

	internal virtual TlsSettings GetSecurityParameters()
	{
		return ((IDataConnection)m_socketCurrent).Settings;
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	[Browsable(false)]
	[Obsolete("TlsDebug event API has been deprecated and will be removed. Use LogWriter instead.", false)]
	public TlsDebugLevel DebugCallback
	{
		get
		{
			ThrowIfDisposed();
			return ((IDataConnection)m_socketCurrent).DebugLevel;
		}
		set
		{
			ThrowIfDisposed();
			((IDataConnection)m_socketCurrent).DebugLevel = value;
		}
	}

	/// <summary>
	/// Called when a TlsDebug event is triggered. Distributes events to all TlsDebug event handlers.
	/// </summary>
	/// <param name="e">Event arguments.</param>
	[Obsolete("TlsDebug event API has been deprecated and will be removed. Use LogWriter instead.", true)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Browsable(false)]
	protected virtual void OnLogWritten(TlsDebugEventArgs e)
	{
		// Entries that are null in the list are skipped instead of invoked.
		SequenceExtensions.ForEach(m_tlsDebugs, d =>
		{
			if (d != null)
			{
				d(this, e);
			}
		});
	}

	/// <summary>
	/// Log writer for this socket.
	/// </summary>
	public ILogWriter LogWriter
	{
		get
		{
			ThrowIfDisposed();
			return m_logger.Inner;
		}
		set
		{
			ThrowIfDisposed();
			// Only the inner writer is replaced, so m_logger, already handed to the connections,
			// keeps its type and instance-id scope.
			m_logger.Inner = value;
		}
	}

	/// <summary>
	/// Gets an instance of a <see cref="ISocketFactory"/> that creates new sockets of this kind.
	/// </summary>
	public ISocketFactory SocketFactory
	{
		get
		{
			ThrowIfDisposed();
			// One static factory is shared by all instances; each socket it creates is a fresh
			// TlsSocket3 built by the parameterless constructor.
			return DefaultSocketFactory;
		}
	}

	private void SwitchTo(IAsyncDataConnection socket)
	{
		// Settings must be copied before the field changes, because CopySettings reads from
		// m_socketCurrent. In the other order the target would copy its own values.
		CopySettings((IDataConnection)socket);
		m_socketCurrent = socket;
	}

	private void CopySettings(IDataConnection target)
	{
		// Timeout, Settings, DebugLevel and LogWriter are carried over; handlers and connection
		// state are not.
		int timeout = ((IDataConnection)m_socketCurrent).Timeout;
		target.Timeout = timeout;
		target.Settings = ((IDataConnection)m_socketCurrent).Settings;
		target.DebugLevel = ((IDataConnection)m_socketCurrent).DebugLevel;
		target.LogWriter = ((IDataConnection)m_socketCurrent).LogWriter;
	}

	private TlsSocket4 CreateTls13Socket()
	{
		// The TLS 1.3 connection shares the same transport, base socket, adapter and record
		// processor, and logs through m_logger.
		var context = new HandshakeContext2(m_transport, m_socket, this, m_recordsFactory);
		var socket = new TlsSocket4(context, m_logger);
		return socket;
	}

	internal virtual bool SupportsTls13Session(TlsSettings settings)
	{
		// Returns true only when TLS 1.3 is among the enabled versions, the entity is Server and
		// UseLegacyHandshake is set. A client entity always gets false. For example, Server with
		// TLS 1.3 enabled but UseLegacyHandshake false returns false, so the TlsSocket2 path is
		// used.
		if (!TlsCapabilities.HasVersion(settings, TlsVersion.TLS13))
		{
			return false;
		}

		if (settings.Entity == KeyUsage.Server)
		{
			return settings.UseLegacyHandshake;
		}

		return false;
	}

	public int Available
	{
		get
		{
			ThrowIfDisposed();
			return ((IDataConnection)m_socketCurrent).Available;
		}
	}

	[Browsable(false)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Obsolete("SessionID property has been deprecated and will be removed. Use the Session property instead.", true)]
	public string SessionId
	{
		get
		{
			ThrowIfDisposed();
			return ((IDataConnection)m_socketCurrent).SessionId;
		}
	}

	internal ScopedLogWriter ChannelLogger
	{
		get
		{
			// No disposal check, so internal callers can still log after Dispose.
			return m_logger;
		}
	}

	internal int InstanceId
	{
		get
		{
			// The same number that appears in ToString and the logger scope.
			return m_negotiationId;
		}
	}

	public override string ToString()
	{
		// The description is fixed at construction and does not track state.
		return m_description;
	}

	public IAsyncResult BeginConnect(EndPoint remoteEP, AsyncCallback callback, object state)
	{
		ThrowIfDisposed();
		CoreUtilities.ThrowIfNull(remoteEP, StringLookup.GetString(31698));
		return ((IDataConnection)m_socketCurrent).BeginConnect(remoteEP, callback, state);
	}

	public IAsyncResult BeginConnect(string host, int port, AsyncCallback callback, object state)
	{
		ThrowIfDisposed();
		CoreUtilities.ThrowIfNullOrWhiteSpace(host, StringLookup.GetString(20150));
		CoreUtilities.ThrowIfPortOutOfRange(port, StringLookup.GetString(20139));
		return ((IDataConnection)m_socketCurrent).BeginConnect(host, port, callback, state);
	}

	public void EndConnect(IAsyncResult asyncResult)
	{
		ThrowIfDisposed();
		((IDataConnection)m_socketCurrent).EndConnect(asyncResult);
	}

	public IAsyncResult BeginAccept(ISocket listener, AsyncCallback callback, object state)
	{
		ThrowIfDisposed();
		// The listener is not checked here; it is passed straight to the current connection.
		return ((IDataConnection)m_socketCurrent).BeginAccept(listener, callback, state);
	}

	public EndPoint EndAccept(IAsyncResult asyncResult)
	{
		ThrowIfDisposed();
		return ((IDataConnection)m_socketCurrent).EndAccept(asyncResult);
	}

	public IAsyncResult BeginDisconnect(AsyncCallback callback, object state)
	{
		ThrowIfDisposed();
		return ((IDataConnection)m_socketCurrent).BeginDisconnect(callback, state);
	}

	public ISocket EndDisconnect(IAsyncResult asyncResult)
	{
		ThrowIfDisposed();
		return ((IDataConnection)m_socketCurrent).EndDisconnect(asyncResult);
	}

	public EndPoint GetRemoteEndPoint(ISocket socket)
	{
		ThrowIfDisposed();
		return ((IDataConnection)m_socketCurrent).GetRemoteEndPoint(socket);
	}

	public ISocket GetPeer()
	{
		ThrowIfDisposed();
		return ((IDataConnection)m_socketCurrent).GetPeer();
	}

	public IAsyncResult BeginReceive(byte[] buffer, int offset, int count, SocketFlags socketFlags, AsyncCallback callback, object state)
	{
		ThrowIfDisposed();
		CoreUtilities.ValidateBufferRangeDetailed(buffer, StringLookup.GetString(20084), offset, StringLookup.GetString(7007), count, StringLookup.GetString(7000));
		return ((IDataConnection)m_socketCurrent).BeginReceive(buffer, offset, count, socketFlags, callback, state);
	}

	public int EndReceive(IAsyncResult asyncResult)
	{
		ThrowIfDisposed();
		return ((IDataConnection)m_socketCurrent).EndReceive(asyncResult);
	}

	public IAsyncResult BeginSend(byte[] buffer, int offset, int count, SocketFlags socketFlags, AsyncCallback callback, object state)
	{
		ThrowIfDisposed();
		CoreUtilities.ValidateBufferRangeDetailed(buffer, StringLookup.GetString(20084), offset, StringLookup.GetString(7007), count, StringLookup.GetString(7000));
		return ((IDataConnection)m_socketCurrent).BeginSend(buffer, offset, count, socketFlags, callback, state);
	}

	public int EndSend(IAsyncResult asyncResult)
	{
		ThrowIfDisposed();
		return ((IDataConnection)m_socketCurrent).EndSend(asyncResult);
	}

	public async Task NegotiateAsync()
	{
		ThrowIfDisposed();
		ApplySettings();
		SelectSocket();
		// Same order as OpenChannel. Because the method is async, exceptions from ApplySettings
		// and SelectSocket are placed in the returned task instead of being thrown at the call.
		await TaskExtensions2.ConfigureAwait(PerformHandshakeAsync(), false);
	}

	/// <summary>
	/// Calls ReceiveAsync on the current socket.
	/// </summary>
	public async Task<int> ReceiveSegmentAsync(ArraySegment<byte> buffer)
	{
		ThrowIfDisposed();
		CoreUtilities.ThrowIfArrayNull(buffer, StringLookup.GetString(20084));
		// Awaited without capturing the caller's context, like the other task-based forwards here.
		return await TaskExtensions2.ConfigureAwait2(m_socketCurrent.ReceiveAsync(buffer), false);
	}

	/// <summary>
	/// Calls SendAsync on the current socket.
	/// </summary>
	public async Task<int> SendSegmentAsync(ArraySegment<byte> buffer)
	{
		ThrowIfDisposed();
		CoreUtilities.ThrowIfArrayNull(buffer, StringLookup.GetString(20084));
		return await TaskExtensions2.ConfigureAwait2(m_socketCurrent.SendAsync(buffer), false);
	}

	public async Task DisconnectAsync()
	{
		ThrowIfDisposed();
		// Unlike Disconnect, this closes the current connection instead of renegotiating it.
		await TaskExtensions2.ConfigureAwait(m_socketCurrent.CloseAsync(), false);
	}

	private async Task PerformHandshakeAsync()
	{
		// The retry runs after the catch block has finished, on the connection HandleDowngrade
		// switched to. Each further downgrade adds another nested call.
		bool retry = false;
		try
		{
			await TaskExtensions2.ConfigureAwait(m_socketCurrent.HandshakeAsync(), false);
		}
		catch (AlertException e)
		{
			if (TryHandleDowngrade(e))
			{
				retry = true;
			}
			else
			{
				m_logger.Write(LogLevel.Error, StringLookup.GetString(28292), e.ToString());
				// The message is the description text of a.Second from the alert data when
				// present, otherwise e.Message; the alert stays attached as the inner exception.
				throw new TlsException(e.Alerts.Match<string>(a => TlsValues.GetAlertDescriptionText(a.Second), () => e.Message), e);
			}
		}

		if (retry)
		{
			await TaskExtensions2.ConfigureAwait(PerformHandshakeAsync(), false);
		}
	}

	private IConnection CreateTransport(ISocket socket, AtomicFlag enabled)
	{
		Func<IConnection> factory = () => CreateChannel(socket, enabled);
		// LazyTransport defers CreateChannel until the transport is first used and sets NoDelay.
		// The outer wrapper receives the same enabled flag that Dispose toggles.
		return StreamExtensions3.WrapWithOptions(new LazyTransport(factory, ConnectionOptions.NoDelay), enabled);
	}

	/// <summary>
	/// Opened lazily on first use of the transport. If the enabled flag is clear, the base socket
	/// is closed and a null connection is returned. A socket without a wrapped handle is used as a
	/// stream; a wrapped socket whose handle is absent causes the socket to be closed and an
	/// exception thrown.
	/// </summary>
	private IConnection CreateChannel(ISocket socket, AtomicFlag enabled)
	{
		if (enabled.IsClear)
		{
			DelegateExtensions.InvokeSafely(socket.Close);
			return NullConnection.Instance;
		}

		SocketExtensions.SocketHandleInfo info = SocketExtensions.GetSocketInfo(socket);
		if (!info.IsWrapped)
		{
			m_logger.Write(LogLevel.Debug, StringLookup.GetString(28292), StringLookup.GetString(58587));
			return new StreamWrapper(socket);
		}

		if (info.Handle.IsNone)
		{
			DelegateExtensions.InvokeSafely(socket.Close);
			throw new InvalidOperationException(StringLookup.GetString(7082));
		}

		m_logger.Write(LogLevel.Debug, StringLookup.GetString(28292), StringLookup.GetString(58425));
		// GetValue is reached only after the IsNone check has passed.
		return new SocketConnection(info.Handle.GetValue());
	}

	private void AssignDebugHandler(IDataConnection socket, EventHandler<TlsDebugEventArgs> handler)
	{
		// Usually one of the two role fields is null, so this check lets LogWritten call the
		// method for both.
		if (socket == null)
		{
			return;
		}
		socket.TlsDebug += handler;
	}

	private void UnassignDebugHandler(IDataConnection socket, EventHandler<TlsDebugEventArgs> handler)
	{
		if (socket == null)
		{
			return;
		}
		socket.TlsDebug -= handler;
	}

	private IAsyncDataConnection SelectSocket()
	{
		// The guard is set once and never cleared, so this point is passed once per instance; a
		// later attempt throws InvalidOperationException.
		if (!m_negotiate.TrySet())
		{
			throw new InvalidOperationException(StringLookup.GetString(6995));
		}

		TlsSettings settings = ((IDataConnection)m_socketCurrent).Settings;
		if (SupportsTls13Session(settings))
		{
			m_logger.Write(LogLevel.Debug, StringLookup.GetString(28292), StringLookup.GetString(7016));
			// The TLS 1.3 connection becomes current and the server socket is disposed. A client
			// socket is kept or created because HandleDowngrade switches to m_socketClient. Since
			// SwitchTo runs first, a newly created client socket copies its settings from the
			// TlsSocket4.
			TlsSocket4 socket = CreateTls13Socket();
			SwitchTo(socket);
			if (m_socketServer != null)
			{
				m_socketServer.Dispose();
				m_socketServer = null;
			}
			if (m_socketClient == null)
			{
				CreateClientSocket();
			}
		}
		else if (m_isClient)
		{
			// Client path: the client socket is made current and any server socket is disposed and
			// cleared.
			m_logger.Write(LogLevel.Debug, StringLookup.GetString(28292), StringLookup.GetString(6932));
			if (m_socketClient == null)
			{
				CreateClientSocket();
			}
			SwitchTo(m_socketClient);
			if (m_socketServer != null)
			{
				m_socketServer.Dispose();
				m_socketServer = null;
			}
		}
		else
		{
			// Server path, the mirror of the client path: the server socket becomes current and
			// any client socket is released.
			m_logger.Write(LogLevel.Debug, StringLookup.GetString(28292), StringLookup.GetString(6912));
			if (m_socketServer == null)
			{
				CreateServerSocket();
			}
			SwitchTo(m_socketServer);
			if (m_socketClient != null)
			{
				m_socketClient.Dispose();
				m_socketClient = null;
			}
		}

		return m_socketCurrent;
	}

	private void PerformHandshake()
	{
		try
		{
			((IDataConnection)m_socketCurrent).Handshake();
		}
		catch (AlertException e)
		{
			// After a handled downgrade, the handshake is retried on the client socket now
			// current; any other alert becomes a TlsException.
			if (TryHandleDowngrade(e))
			{
				PerformHandshake();
				return;
			}

			m_logger.Write(LogLevel.Error, StringLookup.GetString(28292), e.ToString());
			throw new TlsException(e.Alerts.Match<string>(a => TlsValues.GetAlertDescriptionText(a.Second), () => e.Message), e);
		}
	}

	private bool TryHandleDowngrade(AlertException alert)
	{
		// Only an alert whose inner exception is a DowngradeException counts as a downgrade.
		// HandleDowngrade can still throw its own TlsException, which leaves the caller's catch
		// block.
		DowngradeException downgrade = alert.InnerException as DowngradeException;
		if (downgrade == null)
		{
			return false;
		}

		HandleDowngrade(alert, downgrade);
		return true;
	}

	private void HandleDowngrade(AlertException alert, DowngradeException downgrade)
	{
		NamedGroup version = downgrade.Version;
		// The previous connection is captured first because SwitchTo overwrites m_socketCurrent,
		// and it must be closed afterwards.
		IAsyncDataConnection previous = m_socketCurrent;

		// If downgrade.Version maps to a TlsVersion not enabled in the current settings, the
		// result is a fatal ProtocolVersion TlsException. Its message format depends on whether
		// Category is Client.
		if (!TlsCapabilities.HasVersion(((IDataConnection)m_socketCurrent).Settings, ProtocolVersionMap.ToTlsVersion(version)))
		{
			m_logger.Write(LogLevel.Error, StringLookup.GetString(28292), alert.ToString());
			string format = downgrade.Category == EntryState.Client ? StringLookup.GetString(6952) : StringLookup.GetString(37);
			throw new TlsException(TlsAlertLevel.Fatal, AlertCode.ProtocolVersion, StringUtilities.Format(format, new object[] { TlsValues.GetProtocolVersionDisplay(version) }), downgrade);
		}

		// Relies on m_socketClient being non-null; SelectSocket's TLS 1.3 branch ensures that
		// before any handshake can raise a downgrade.
		SwitchTo(m_socketClient);
		((IDataConnection)previous).Close();

		string protocolName = TlsCipher.GetProtocolName(ProtocolVersionMap.ToTlsProtocol(downgrade.Version));
		// The log line pairs m_tls13Name, as the protocol left, with the name of
		// downgrade.Version, as the protocol taken up.
		LoggerExtensions.LogFormat(m_logger, LogLevel.Info, StringLookup.GetString(28292), StringLookup.GetString(7136), new object[] { m_tls13Name, protocolName });

		((IDataConnection)m_socketCurrent).Settings.Transport = new SequencePair(downgrade.Random, downgrade.SessionId);
	}

	private void CreateClientSocket()
	{
		// Built like the constructor's client socket, but it copies settings from the current
		// connection and attaches the handlers collected so far.
		var socket = new TlsSocket2(m_socket);
		socket.AdapterSocket = this;
		m_socketClient = socket;
		m_socketClient.SetOwnedStream(m_transport);
		CopySettings(m_socketClient);

		if (m_tlsDebugs.Count > 0)
		{
			SequenceExtensions.ForEach(m_tlsDebugs, handler => AssignDebugHandler(m_socketClient, handler));
		}
	}

	private void CreateServerSocket()
	{
		// The server-side counterpart of CreateClientSocket, with the same shared transport,
		// settings copy and handler attachment.
		var socket = new TlsSocket2(m_socket);
		socket.AdapterSocket = this;
		m_socketServer = socket;
		m_socketServer.SetOwnedStream(m_transport);
		CopySettings(m_socketServer);

		if (m_tlsDebugs.Count > 0)
		{
			SequenceExtensions.ForEach(m_tlsDebugs, handler => AssignDebugHandler(m_socketServer, handler));
		}
	}

	internal static TlsSocket3 Wrap(ISocket socket)
	{
		if (socket == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(26998));
		}
		// Wrap always builds the server-side role with the shared TlsSession2 processor; a null
		// socket throws ArgumentNullException here, before the constructor's own check.
		return new TlsSocket3(socket, false, TlsSession2.Instance);
	}

	private class ChannelSocketFactory : ISocketFactory
	{
		public ISocket CreateSocket()
		{
			// Each call creates a new adapter over a fresh ProxiedSocket.
			return new TlsSocket3();
		}
	}
}
