using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Rebex;
using Rebex.Net;

/// <summary>
/// Base class for connecting through firewalls and proxy servers.
/// </summary>
internal abstract class ProxyConnectorBase
{
	/// <summary>
	/// Object synchronizing the use of the socket.
	/// </summary>
	protected readonly object SyncRoot;

	/// <summary>
	/// Type of HTTP authentication.
	/// </summary>
	protected ProxyAuthentication Authentication;

	/// <summary>
	/// HTTP user agent.
	/// </summary>
	protected string UserAgent;

	/// <summary>
	/// Type of proxy in use.
	/// </summary>
	protected ProxyType ProxyKind;

	/// <summary>
	/// User name for connecting.
	/// </summary>
	protected string UserName;

	/// <summary>
	/// Password for connecting.
	/// </summary>
	protected string Password;

	/// <summary>
	/// Windows domain name for connecting.
	/// </summary>
	protected string Domain;

	/// <summary>
	/// Proxy (firewall) host name or address.
	/// </summary>
	protected string Host;

	/// <summary>
	/// Proxy (firewall) port number.
	/// </summary>
	protected int Port;

	/// <summary>
	/// Local port range to be used for outgoing connections.
	/// </summary>
	protected PortRange LocalPortRange;

	/// <summary>
	/// Text encoding used for transformation between text and bytes.
	/// </summary>
	protected System.Text.Encoding Encoding;

	/// <summary>
	/// Size of the socket send buffer. null = unspecified
	/// </summary>
	protected int? SendBufferSize;

	/// <summary>
	/// Size of the socket receive buffer. null = unspecified
	/// </summary>
	protected int? ReceiveBufferSize;

	private SocketWrapper clientSocket;

	private bool disposed;

	/// <summary>
	/// Socket timeout.
	/// </summary>
	protected int Timeout;

	private ILogWriter logWriter;

	private static int instanceCreatedCount;

	private readonly int instanceCreatedLogId;

	public abstract EndPoint Connect(EndPoint destination);

	public abstract EndPoint Bind(ProxiedSocket socket);

	public abstract EndPoint GetLocalEndPoint();

	/// <summary>
	/// Constructor. Creates a new instance of the ProxyConnectorBase abstract class
	/// </summary>
	protected ProxyConnectorBase() {
		// Every connector gets its own lock object; Close, TakeSocket, SetSocket and
		// ConnectSocket swap the socket field under it so that a close on another thread and a
		// connect cannot interleave.
		SyncRoot = new object();

		// Interlocked gives each instance a distinct, increasing id even when connectors are
		// created on several threads at once; the log writer uses it to tell connections apart.
		instanceCreatedLogId = System.Threading.Interlocked.Increment(ref instanceCreatedCount);
		// -1 means no proxy port has been set; Create only overwrites it when a proxy type other
		// than None is chosen.
		Port = -1;
		LocalPortRange = PortRange.Any;
		Encoding = TextEncodings.DefaultEncoding;
		// These 8192-byte defaults apply only until Create copies the buffer sizes from the proxy
		// parameters, which may set them to null.
		SendBufferSize = 8192;
		ReceiveBufferSize = 8192;
	}

	/// <summary>
	/// Return socket on which the proxy logic operates.
	/// </summary>
	protected SocketWrapper Socket { get { return clientSocket; } }

	/// <summary>
	/// Attempts to write the specified trace message to the <see cref="ILogWriter"/>.
	/// </summary>
	protected void WriteLog(LogLevel minimalLevel, string action, string text, byte[] buffer, int offset, int length) {
		// The field is copied to a local once, so the null check and the Write call see the same
		// writer.
		ILogWriter logWriter = this.logWriter;
		// A message is written only when the writer's level is at or below the message level, so
		// Verbose traffic dumps are skipped at Debug and higher.
		if (logWriter != null && logWriter.Level <= minimalLevel)
			logWriter.Write(minimalLevel, typeof(ProxiedSocket), instanceCreatedLogId, action, text, buffer, offset, length);
	}

	/// <summary>
	/// Attempts to write the specified trace message to the <see cref="ILogWriter"/>.
	/// </summary>
	protected void WriteFormattedLog(LogLevel minimalLevel, string action, string text, params object[] parameters) {
		ILogWriter logWriter = this.logWriter;
		if (logWriter != null && logWriter.Level <= minimalLevel)
			logWriter.Write(minimalLevel, typeof(ProxiedSocket), instanceCreatedLogId, action, parameters == null || parameters.Length == 0 ? text : StringUtilities.Format(text, parameters));
	}

	/// <summary>
	/// Closes the socket and marks the object as closed.
	/// </summary>
	public virtual void Close() {
		object lockObject = null;
		bool lockTaken = false;
		SocketWrapper s;
		try {
			// Monitor.Enter with lockTaken lets the finally block release the lock only if it was
			// actually acquired.
			lockObject = this.SyncRoot;
			System.Threading.Monitor.Enter(lockObject, ref lockTaken);
			s = this.clientSocket;
			this.clientSocket = null;
			// Setting disposed under the lock makes a later ConnectSocket refuse to install a new
			// socket, so a close that races a connect still wins.
			disposed = true;
		}
		finally {
			if (lockTaken)
				System.Threading.Monitor.Exit(lockObject);
		}
		// The socket is closed outside the lock so that a slow close does not block other threads
		// waiting on SyncRoot.
		if (s != null)
			s.Close();
	}

	/// <summary>
	/// Detaches the socket and marks the object as closed.
	/// </summary>
	public SocketWrapper TakeSocket() {
		object lockObject = null;
		bool lockTaken = false;
		SocketWrapper s;
		try {
			lockObject = this.SyncRoot;
			System.Threading.Monitor.Enter(lockObject, ref lockTaken);
			s = this.clientSocket;
			this.clientSocket = null;
			// Ownership of the socket passes to the caller; the connector is marked disposed so it
			// will never connect or close that socket again.
			disposed = true;
		}
		finally {
			if (lockTaken)
				System.Threading.Monitor.Exit(lockObject);
		}
		// Throws when there is no socket, either because none was connected or because it was
		// already taken or closed.
		if (s == null)
			throw new InvalidOperationException(StringLookup.GetString(16809));

		return s;
	}

	/// <summary>
	/// Installs the socket without checking disposed, unlike ConnectSocket.
	/// </summary>
	protected void SetSocket(SocketWrapper socket) {
		lock (this.SyncRoot) {
			this.clientSocket = socket;
		}
	}

#region Factory method

	/// <summary>
	/// Without a destination the proxy bypass list cannot be checked, so the configured proxy type
	/// is always used.
	/// </summary>
	public static ProxyConnectorBase Create(Rebex.Net.Proxy parameters, int timeout) {
		return Create(parameters, timeout, false);
	}

	/// <summary>Creates instance of the proxy client.</summary>
	/// <param name='parameters'>Proxy parameters.</param>
	/// <param name='timeout'>Timeout.</param>
	/// <param name="destination">Destination server to which the proxy is supposed to connect</param>
	public static ProxyConnectorBase CreateForEndPoint(Rebex.Net.Proxy parameters, int timeout, EndPoint destination) {
		string host;
		int port;
		SplitEndPoint(destination, out host, out port);

		// A bypassed destination gets a direct connection, even when a proxy is configured.
		return Create(parameters, timeout, parameters.IsBypassed(host, port));
	}

	private static ProxyConnectorBase Create(Rebex.Net.Proxy parameters, int timeout, bool isBypassed) {
		Rebex.Net.ProxyType parametersProxyType = parameters.ProxyType;
		string host = parameters.Host;
		// Proxy settings are validated only when a proxy will really be used; a bypassed or direct
		// connection ignores a missing host.
		ProxyType proxyType = isBypassed ? ProxyType.None : parametersProxyType;
		// test whether a host name is set (when a proxy type is set)
		if (proxyType != ProxyType.None) {
			if (host == null)
				throw new ProxySocketException(StringLookup.GetString(17085), ProxySocketExceptionStatus.ProxyNameResolutionFailure);
			// A host of only whitespace is rejected with its own message, separate from a null
			// host.
			if (host.Trim().Length == 0)
				throw new ProxySocketException(StringLookup.GetString(29646), ProxySocketExceptionStatus.ProxyNameResolutionFailure);
		}

		string username, password, domain;
		ProxyConnectorBase ret;
		switch (proxyType) {
			// A direct connection is handled by ProxyListener rather than by a proxy handler.
			case ProxyType.None: ret = new ProxyListener(); break;
			case ProxyType.Socks4: ret = new Socks4Handler(false); break;
			case ProxyType.Socks4a: ret = new Socks4Handler(true); break;
			case ProxyType.Socks5: ret = new Socks5Handler(); break;
			case ProxyType.HttpConnect: ret = new HttpConnectProxyConnector(); break;
			default: throw new InvalidOperationException(StringLookup.GetString(17060));
		}

		// These settings apply to every connection type, direct ones included.
		ret.LocalPortRange = parameters.LocalPortRange;
		ret.Timeout = timeout;
		ret.Encoding = parameters.Encoding;
		ret.logWriter = parameters.LogWriter;
		ret.ProxyKind = proxyType;
		ret.ReceiveBufferSize = parameters.ReceiveBufferSize;
		ret.SendBufferSize = parameters.SendBufferSize;

		if (proxyType != ProxyType.None) {
			ret.Authentication = parameters.AuthenticationMethod;
			ret.UserAgent = parameters.HttpUserAgent;
			ret.Host = host;
			ret.Port = parameters.Port;
			username = parameters.UserName;
			password = parameters.Password;
			domain = parameters.Domain;
			// Null credentials become empty strings so handlers can test Length without null
			// checks; empty credentials mean no basic authentication is sent.
			if (username == null) {
				ret.UserName = string.Empty;
			}
			else {
				ret.UserName = username;
			}
			if (password == null) {
				ret.Password = string.Empty;
			}
			else {
				ret.Password = password;
			}
			if (domain == null) {
				ret.Domain = string.Empty;
			}
			else {
				ret.Domain = domain;
			}
		}
		return ret;
	}
#endregion // Factory method

	protected void ConnectSocket(IPEndPoint endpoint) {
		SocketWrapper s = new SocketWrapper();

		// Buffer sizes are set only when CoreUtilities.HasRuntimeType is false, and only when a
		// size was given; null keeps the socket default.
		if (!CoreUtilities.HasRuntimeType) {
			if (this.ReceiveBufferSize != null)
				s.ReceiveBufferSize = this.ReceiveBufferSize.Value;
			if (this.SendBufferSize != null)
				s.SendBufferSize = this.SendBufferSize.Value;
		}

		s.Timeout = this.Timeout;
		// Nagle is disabled so that small handshake requests are sent at once.
		s.NoDelay = true;

		lock (this.SyncRoot) {
			// A connector closed before connecting fails with a Timeout status instead of opening
			// a socket nobody would close.
			if (this.disposed) {
				throw new ProxySocketException(StringLookup.GetString(17018), ProxySocketExceptionStatus.Timeout);
			}
			this.clientSocket = s;
		}

		// With a local port range the socket must be created and bound before Connect, because
		// binding is not possible after connecting.
		if (this.LocalPortRange != PortRange.Any) {
			if (s != null) {
				s.CreateSocket(endpoint.AddressFamily);
				this.LocalPortRange.BindToAvailablePort(s.UnderlyingSocket, IPAddress.Any);
			}
		}

		if (this.ProxyKind != ProxyType.None)
			WriteFormattedLog(LogLevel.Debug, StringLookup.GetString(17116), StringLookup.GetString(16994), Rebex.Net.Proxy.GetProxyTypeString(this.ProxyKind), endpoint.Address, endpoint.Port);
		else
			WriteFormattedLog(LogLevel.Debug, StringLookup.GetString(17116), StringLookup.GetString(16958), Rebex.Net.Proxy.GetProxyTypeString(this.ProxyKind), endpoint.Address, endpoint.Port);

		// The connect happens outside the lock, so Close on another thread can close the socket
		// during a blocking connect.
		this.Socket.Connect(endpoint);
	}

	protected void SendAll(byte[] bytes) {
		// The whole buffer is logged once before sending, not once per partial send.
		WriteLog(LogLevel.Verbose, StringLookup.GetString(17116), StringLookup.GetString(17110), bytes, 0, bytes.Length);
		int pos = 0, count = bytes.Length;
		// Send may accept fewer bytes than requested, so the loop keeps going until every byte
		// is sent.
		while (count > 0) {
			int sent = this.Socket.Send(bytes, pos, count, SocketFlags.None);
			pos += sent;
			count -= sent;
		}
	}

	/// <summary>
	/// Converts 'host' to an IPEndPoint object.
	/// </summary>
	protected IPEndPoint ResolveEndPoint(System.Net.DnsEndPoint endpoint, ProxySocketExceptionStatus exceptionInternalErrorStatus) {
		string host;
		int port;
		SplitEndPoint(endpoint, out host, out port);
		return ResolveHost(host, port, exceptionInternalErrorStatus);
	}

	protected IPEndPoint ResolveHost(string host, int port, ProxySocketExceptionStatus exceptionInternalErrorStatus) {
		// A literal IP address needs no DNS lookup and no lookup is logged.
		IPEndPoint endpoint = NetworkHelper.ParseEndPoint(host, port);

		if (endpoint != null)
			return endpoint;

		WriteFormattedLog(LogLevel.Debug, StringLookup.GetString(17116), StringLookup.GetString(17096), host);

		IPHostEntry entry;
		try {
			// resolve host to IP

			entry = NetworkHelper.GetHostEntry(host);

			// Only SocketException from the lookup is wrapped, carrying the status the caller
			// chose, so proxy and destination lookup failures can be told apart.
			return NetworkHelper.SelectEndPoint(entry, port);
		}
		catch (SocketException ex) {
			throw new ProxySocketException(StringLookup.GetString(17143), exceptionInternalErrorStatus, ex);
		}
	}

	/// <summary>
	/// Gets IP address as an unsigned 32-bit integer.
	/// </summary>
	protected static long GetAddressValue(IPAddress address) {
		// Only IPv4 addresses (4 bytes) are accepted; IPv6 throws ArgumentOutOfRangeException.
		byte[] addressBytes = address.GetAddressBytes();
		if (addressBytes.Length != 4)
			throw new ArgumentOutOfRangeException(StringLookup.GetString(17051));

		// unsigned long (uint) is not CLS compliant
		long ipAddress = (uint)(
			  addressBytes[0] +
			  (addressBytes[1] << 8) +
			  (addressBytes[2] << 16) +
			  (addressBytes[3] << 24));
		return ipAddress;
	}

	protected static void SplitEndPoint(EndPoint destination, out string host, out int port) {
		IPEndPoint ip = destination as IPEndPoint;
		if (ip != null) {
			host = ip.Address.ToString();
			port = ip.Port;
			return;
		}
		System.Net.DnsEndPoint dns = destination as System.Net.DnsEndPoint;
		// Only IPEndPoint and DnsEndPoint are supported; any other EndPoint type throws.
		if (dns == null) {
			throw new ProxySocketException(StringLookup.GetString(17043), ProxySocketExceptionStatus.UnclassifiableError);
		}
		host = dns.Host;
		port = dns.Port;
	}

	protected static void ResolveEndPointParts(EndPoint destination, out IPAddress addressAsIPv4, out string host, out int port) {
		IPEndPoint ip = destination as IPEndPoint;
		if (ip != null) {
			// An IPEndPoint address is returned as it stands, even when it is not IPv4.
			addressAsIPv4 = ip.Address;
			host = addressAsIPv4.ToString();
			port = ip.Port;
			return;
		}
		System.Net.DnsEndPoint dns = destination as System.Net.DnsEndPoint;
		if (dns == null) {
			throw new ProxySocketException(StringLookup.GetString(17043), ProxySocketExceptionStatus.UnclassifiableError);
		}
		host = dns.Host;
		port = dns.Port;
		// Try to handle the destination as a literal IP address
		IPEndPoint endpoint = NetworkHelper.ParseEndPoint(host, port);
		// A DnsEndPoint host that is not a literal address gives a null address, leaving
		// resolution to the caller.
		addressAsIPv4 = endpoint == null ? null : endpoint.Address;
	}
} // class ProxyConnectorBase
