/*
 * Adapts a plain socket to the blocking, Begin/End and Task-based socket interfaces, and moves its
 * send, receive, poll and availability calls onto a TlsClientSession once a handshake is started.
 * Before the handshake, ReceiveCore reads from the socket, while sends and Begin/End transfers go
 * to the connection taken from the context. StartHandshakeAsync makes the settings read-only and
 * builds the session. It publishes the session as tlsStream, ownedConnection and the stream, chain
 * and cipher providers, then sends a handshake state built from the settings and the host name
 * recorded by Connect. Blocking members wait on the same tasks the async members return, and
 * convert AlertException into TlsException. ReleaseLayers and Close drop the TLS layer, and
 * Shutdown and PollConnection drive the receive flags that later reads check.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Rebex;
using Rebex.Net;
using Rebex.Security.Certificates;

internal class TlsSocket4 : IAsyncDataConnection, IDataConnection, IDisposable
{
	/// <summary>
	/// In milliseconds; the Timeout setter and StartHandshakeAsync pass the same 60000 as the third
	/// TimeoutSet argument.
	/// </summary>
	public const int DefaultTimeout = 60000;

	private const string txtSocketTypeIsNotSupported = "This functionality is not supported by this socket type.";

	private const string txtTlsRenegotiationIsNotSupportedByTls13 = "Renegotiation is not supported by the TLS 1.3 protocol.";

	private readonly IRecordProcessor recordProcessor;

	private readonly Func<Option<IAsyncSocket>> getStreamInfo;

	private readonly ILogSink logSink;

	private readonly IConnection connection;

	/// <summary>
	/// Set by StartHandshakeAsync and cleared by ReleaseLayers; a second handshake start without a
	/// release in between throws.
	/// </summary>
	private readonly AtomicFlag handshakeStarted;

	/// <summary>
	/// Set once PollConnection sees a zero result with nothing buffered; from then on Poll reports
	/// readable and ReceiveCore returns 0 without touching any stream.
	/// </summary>
	private readonly AtomicFlag receiveCompleted;

	private readonly TlsSocket3 innerTlsSocket;

	/// <summary>
	/// True only when the constructor created the TlsSocket3 itself, so Close closes the inner
	/// socket only in that case and leaves a caller-supplied one open.
	/// </summary>
	private readonly bool closeUnderlyingSocket;

	private readonly ISocket socket;

	private Option<IStreamProvider> streamProvider;

	/// <summary>
	/// The pending operation PollConnection waits on between polls.
	/// </summary>
	private Task<int> applicationReceiveAsync;

	private TlsSettings certificateValidationInformation;

	private Option<ICertificateChainProvider> certificateChainProvider;

	private Option<ITlsCipherProvider> cipherProvider;

	private TimeoutSet socketTimeout;

	private Option<IAsyncConnection> tlsStream;

	/// <summary>
	/// Holds the same session as tlsStream, but ResetLayers does not clear it, so Close can still
	/// dispose the session after the layers are dropped.
	/// </summary>
	private Option<IAsyncConnection> ownedConnection;

	private HostName hostName;

	/// <summary>
	/// Set by Shutdown(Receive) or Shutdown(Both); once set, every ReceiveCore call throws a
	/// TlsException.
	/// </summary>
	private readonly AtomicFlag receiveShutDown;

	private TlsDebugLevel certificateValidator;

	private ILogWriter logWriter;

	/// <summary>
	/// Completed with result 1 rather than 0, so the first PollConnection does not mistake it for
	/// end-of-stream.
	/// </summary>
	private static readonly Task<int> defaultTask = CompletedTasks.FromResult<int>(1);

	public event EventHandler<TlsDebugEventArgs> TlsDebug;

	public TlsSocket4(HandshakeContext2 context, ILogSink logSink)
	{
		connection = context.Certificate;
		socket = context.Configuration;
		recordProcessor = context.Session;
		socketTimeout = new TimeoutSet(TimeSpan.MaxValue);
		streamProvider = Option<IStreamProvider>.Empty;
		certificateChainProvider = Option<ICertificateChainProvider>.Empty;
		cipherProvider = Option<ITlsCipherProvider>.Empty;
		tlsStream = Option<IAsyncConnection>.Empty;
		ownedConnection = Option<IAsyncConnection>.Empty;
		// Reuses the caller's TlsSocket3 when the context supplies one and otherwise creates a
		// private one.
		innerTlsSocket = context.Transport ?? new TlsSocket3();
		closeUnderlyingSocket = context.Transport == null;
		// Goes through the Settings setter, so a frozen SecurityParameters is stored as a clone
		// and a null one becomes a new TlsSettings.
		Settings = innerTlsSocket.SecurityParameters;
		getStreamInfo = GetAsyncSocket;
		getStreamInfo = DelegateExtensions.MemoizeOnce(getStreamInfo);
		handshakeStarted = new AtomicFlag();
		applicationReceiveAsync = defaultTask;
		this.logSink = logSink;
		receiveCompleted = new AtomicFlag();
		receiveShutDown = new AtomicFlag();
	}

	/// <summary>
	/// The select mode is only passed on when there is no TLS layer; after end-of-stream it returns
	/// true so the caller's next Receive can observe the 0.
	/// </summary>
	public bool Poll(int microSeconds, SelectMode mode)
	{
		try
		{
			if (tlsStream.IsSome)
			{
				return PollConnection(microSeconds, tlsStream.GetValue());
			}
			if (!receiveCompleted.IsSet)
			{
				return socket.Poll(microSeconds, mode);
			}
			return true;
		}
		catch (AlertException ex)
		{
			throw ToTlsException(ex);
		}
	}

	/// <summary>
	/// Waits for the pending operation, then reports readable if decrypted bytes are buffered or
	/// the stream ended; otherwise it starts another operation and repeats until the time budget
	/// runs out.
	/// </summary>
	private bool PollConnection(int microSeconds, IAsyncConnection stream)
	{
		int start = Environment.TickCount;
		while (true)
		{
			while (!applicationReceiveAsync.IsCompleted)
			{
				// Yields the rest of the time slice between completion checks, so waiting here
				// spins rather than blocks.
				Thread.Sleep(0);
				if (!applicationReceiveAsync.IsCompleted && !HasTimeLeft(microSeconds, start))
				{
					return false;
				}
			}
			int num = applicationReceiveAsync.Result;
			// Buffered data is checked before the zero result, so bytes that arrived before
			// end-of-stream are read before the end is reported.
			if (GetAvailable() > 0)
			{
				return true;
			}
			if (num == 0)
			{
				// Marking the end and dropping the layers sends later Poll calls to the
				// receiveCompleted branch, which returns true at once.
				receiveCompleted.TrySet();
				ResetLayers();
				return true;
			}
			// The new operation is stored so the next loop pass, or a later Poll, waits on it
			// instead of starting another.
			applicationReceiveAsync = ((IAsyncWriter)stream).WriteAsync(SendRequest.Peek, TimeoutSet.Infinite.ReadTimeout);
			if (!HasTimeLeft(microSeconds, start))
			{
				return false;
			}
		}
	}

	/// <summary>
	/// Compares elapsed milliseconds, scaled by 1000, with the microsecond budget: for 500000 µs,
	/// 499 ms elapsed gives 499000 &lt; 500000 (time left) and 500 ms gives 500000 (none left); a
	/// budget of 0 or less never has time left.
	/// </summary>
	private static bool HasTimeLeft(int microSeconds, int start)
	{
		int elapsed = Environment.TickCount - start;
		if (elapsed * 1000L >= microSeconds)
		{
			return false;
		}
		return true;
	}

	private static Exception ToTlsException(AlertException ex)
	{
		return new TlsException(ex.Message, ex);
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

	/// <summary>
	/// socketFlags is accepted for the interface but not passed to SendCore; only AlertException is
	/// converted to TlsException.
	/// </summary>
	public int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags)
	{
		try
		{
			Task<int> task = SendCore(buffer, offset, size);
			TaskExtensions2.WaitFirstException(task);
			return task.Result;
		}
		catch (AlertException ex)
		{
			throw ToTlsException(ex);
		}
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

	/// <summary>
	/// As with Send, socketFlags is ignored; ReceiveCore decides between the end-of-stream result,
	/// the raw socket and the TLS stream.
	/// </summary>
	public int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags)
	{
		try
		{
			Task<int> task = ReceiveCore(buffer, offset, size);
			TaskExtensions2.WaitFirstException(task);
			return task.Result;
		}
		catch (AlertException ex)
		{
			throw ToTlsException(ex);
		}
	}

	public void Handshake()
	{
		TaskExtensions2.WaitFirstException(StartHandshakeAsync());
	}

	public void Renegotiate()
	{
		throw new InvalidOperationException(StringLookup.GetString(59100));
	}

	/// <summary>
	/// Only valid after a handshake was started; clearing the flag lets StartHandshakeAsync run
	/// again on the same socket.
	/// </summary>
	public void ReleaseLayers()
	{
		try
		{
			if (!handshakeStarted.TryClear())
			{
				throw new InvalidOperationException(StringLookup.GetString(3194));
			}
			// Captured before ResetLayers clears the field, so the session can still be disposed
			// afterwards.
			Option<IAsyncConnection> stream = tlsStream;
			ResetLayers();
			if (stream.IsSome)
			{
				stream.GetValue().Dispose();
			}
		}
		catch (AlertException ex)
		{
			throw ToTlsException(ex);
		}
	}

	/// <summary>
	/// Records a host name from the endpoint's IP address for CreateHandshakeState to use when
	/// Settings.ServerName is empty.
	/// </summary>
	public void Connect(EndPoint endpoint)
	{
		SetHostName(endpoint);
		socket.Connect(endpoint);
	}

	public void Connect(string host, int port)
	{
		hostName = new HostName(host);
		socket.Connect(host, port);
	}

	public object GetService(object obj)
	{
		return null;
	}

	public void Shutdown(SocketShutdown how)
	{
		ShutdownAsync(how).Wait();
	}

	/// <summary>
	/// Disposes the owned session when a handshake created one, and otherwise closes the socket
	/// directly.
	/// </summary>
	public void Close()
	{
		try
		{
			ResetLayers();
			if (ownedConnection.IsSome)
			{
				ownedConnection.GetValue().Dispose();
			}
			else
			{
				socket.Close();
			}
			if (closeUnderlyingSocket)
			{
				innerTlsSocket.Close();
			}
		}
		catch (AlertException ex)
		{
			throw ToTlsException(ex);
		}
	}

	public void Dispose()
	{
		Close();
	}

	public Socket Socket
	{
		get
		{
			return SocketExtensions.GetSocketInfo(socket).Handle.ValueOr(null);
		}
	}

	public int Timeout
	{
		// int.MaxValue stands for no timeout and is reported as -1.
		get
		{
			if (socketTimeout.ReadTimeoutMs != int.MaxValue)
			{
				return socketTimeout.ReadTimeoutMs;
			}
			return -1;
		}
		// Rejects values below -1; -1 and 0 mean no timeout (int.MaxValue), 1 to 999 are raised to
		// 1000, so 250 becomes 1000, and 1000 or more are kept; the result also goes to the
		// socket.
		set
		{
			if (value < -1)
			{
				throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(26928), value, StringLookup.GetString(16654));
			}
			int num;
			if (value < 1)
			{
				num = int.MaxValue;
			}
			else
			{
				num = ((value >= 1000) ? value : 1000);
			}
			socketTimeout = new TimeoutSet(num, num, 60000);
			socket.Timeout = num;
		}
	}

	public EndPoint LocalEndPoint
	{
		get
		{
			return socket.LocalEndPoint;
		}
	}

	public EndPoint RemoteEndPoint
	{
		get
		{
			return socket.RemoteEndPoint;
		}
	}

	public ConnectionEndPoints EndPoints
	{
		get
		{
			return new ConnectionEndPoints(socket);
		}
	}

	public bool IsConnected
	{
		get
		{
			return socket.IsConnected;
		}
	}

	/// <summary>
	/// Builds a TlsSession from the first ticket the TLS stream reports, blocking until it is
	/// available; null before a handshake or when there is none.
	/// </summary>
	public TlsSession Session
	{
		get
		{
			try
			{
				if (!tlsStream.IsSome)
				{
					return null;
				}
				SessionTicket ticket = ((ICertificateSource)tlsStream.GetValue()).GetServerCertificatesAsync().Result.FirstOrDefault();
				if (ticket == null)
				{
					return null;
				}
				return new TlsSession(ticket);
			}
			catch (AlertException ex)
			{
				throw ToTlsException(ex);
			}
		}
	}

	/// <summary>
	/// Reports TlsCipher.None before any handshake and when the provider has no cipher yet.
	/// </summary>
	public TlsCipher Cipher
	{
		get
		{
			try
			{
				if (cipherProvider.IsSome)
				{
					return cipherProvider.GetValue().GetTlsCipherAsync().Result.ValueOr(TlsCipher.None);
				}
				return TlsCipher.None;
			}
			catch (AlertException ex)
			{
				throw ToTlsException(ex);
			}
		}
	}

	public CertificateChain ServerCertificateChain
	{
		get
		{
			try
			{
				// In the server role the chain is read from the settings rather than from the
				// provider.
				if (Settings.Entity == KeyUsage.Server)
				{
					return Settings.ClientCertificateChain;
				}
				if (!certificateChainProvider.IsSome)
				{
					return null;
				}
				return certificateChainProvider.GetValue().GetCertificateChainAsync2().Result.ValueOr(null);
			}
			catch (AlertException ex)
			{
				throw ToTlsException(ex);
			}
		}
	}

	public CertificateChain ClientCertificateChain
	{
		get
		{
			try
			{
				// A client-role socket reports no client chain; otherwise the chain comes from the
				// same provider as ServerCertificateChain.
				if (Settings.Entity == KeyUsage.Client)
				{
					return null;
				}
				if (!certificateChainProvider.IsSome)
				{
					return null;
				}
				return certificateChainProvider.GetValue().GetCertificateChainAsync2().Result.ValueOr(null);
			}
			catch (AlertException ex)
			{
				throw ToTlsException(ex);
			}
		}
	}

	/// <summary>
	/// True from the moment a handshake starts, because tlsStream is set before the handshake
	/// message is sent, and false again after ResetLayers.
	/// </summary>
	public bool IsSecure
	{
		get
		{
			return tlsStream.IsSome;
		}
	}

	public KeyUsage Mode
	{
		get
		{
			return Settings.Entity;
		}
	}

	public AuthState ExchangeMode
	{
		get
		{
			return AuthState.Initial;
		}
	}

	public TlsSettings Settings
	{
		get
		{
			return certificateValidationInformation;
		}
		// Throws once the current settings are frozen; a null value becomes default settings and a
		// frozen value is stored as its clone.
		set
		{
			TlsSettings current = certificateValidationInformation;
			if (current != null && certificateValidationInformation.IsFrozen)
			{
				throw new InvalidOperationException(StringLookup.GetString(724));
			}
			if (value == null)
			{
				value = new TlsSettings();
			}
			certificateValidationInformation = value.IsFrozen ? value.Clone() : value;
		}
	}

	public TlsDebugLevel DebugLevel
	{
		get
		{
			return certificateValidator;
		}
		set
		{
			certificateValidator = value;
		}
	}

	public ILogWriter LogWriter
	{
		get
		{
			return logWriter;
		}
		set
		{
			logWriter = value;
		}
	}

	public int Available
	{
		get
		{
			try
			{
				int num = GetAvailable();
				return num;
			}
			catch (AlertException ex)
			{
				throw ToTlsException(ex);
			}
		}
	}

	public string SessionId
	{
		get
		{
			return null;
		}
	}

	/// <summary>
	/// A TLS 1.3 socket is made by TlsSocket3 and has no socket factory of its own.
	/// </summary>
	public ISocketFactory SocketFactory
	{
		get
		{
			return null;
		}
	}

	public bool CanRead(int checkTimeout)
	{
		return Poll(checkTimeout, SelectMode.SelectRead);
	}

	/// <summary>
	/// Non-IP endpoints, or one without an address, leave the default host name.
	/// </summary>
	private void SetHostName(EndPoint endpoint)
	{
		IPEndPoint iPEndPoint = endpoint as IPEndPoint;
		if (iPEndPoint == null || iPEndPoint.Address == null)
		{
			hostName = default(HostName);
		}
		else
		{
			hostName = new HostName(iPEndPoint.Address.ToString());
		}
	}

	/// <summary>
	/// Collects the signature schemes, groups, suites and versions allowed by the settings, plus at
	/// most one resumption ticket, into the state StartHandshakeAsync sends.
	/// </summary>
	private HandshakeState CreateHandshakeState()
	{
		SignatureScheme[] resolvedItems = certificateValidationInformation.GetResolvedItems();
		ExtensionType2[] namedGroups = TlsCapabilities.GetSupportedNamedGroups(certificateValidationInformation);
		CipherSuite[] signatureSchemes = TlsCapabilities.GetSupportedSignatureSchemes(certificateValidationInformation);
		NamedGroup[] versionCodes = TlsCapabilities.GetSupportedVersionCodes(certificateValidationInformation);
		Segment<SessionTicket> pskIdentities;
		// Only a session that holds a ticket contributes one, giving a one-element list; otherwise
		// the list is empty.
		if (certificateValidationInformation.Session != null && certificateValidationInformation.Session.HasTicket)
		{
			SessionTicket[] array = new SessionTicket[1];
			array[0] = certificateValidationInformation.Session.PskTicket.GetValue();
			pskIdentities = (Segment<SessionTicket>)array;
		}
		else
		{
			pskIdentities = Segment<SessionTicket>.Empty;
		}
		HandshakeState handshake = new HandshakeState((Segment<SignatureScheme>)resolvedItems, (Segment<ExtensionType2>)namedGroups, (Segment<CipherSuite>)signatureSchemes);
		handshake.SupportedVersions = (Segment<NamedGroup>)versionCodes;
		// An explicit ServerName wins; otherwise the name recorded by Connect or BeginConnect is
		// used.
		if (!string.IsNullOrEmpty(certificateValidationInformation.ServerName))
		{
			handshake.Session = new HostName(certificateValidationInformation.ServerName);
		}
		else
		{
			handshake.Session = hostName;
		}
		handshake.MessageHandlers = (CertificateIdentity)new CertificateChainBuilder(innerTlsSocket, certificateValidationInformation);
		handshake.PostHandshakeHandlers = (Option<TlsSettings>)certificateValidationInformation;
		handshake.AllowResumption = true;
		handshake.PskIdentities = pskIdentities;
		return handshake;
	}

	/// <summary>
	/// Providers for the certificate chain and cipher are kept, so Cipher and the chain properties
	/// still answer after the layers are dropped.
	/// </summary>
	private void ResetLayers()
	{
		tlsStream = Option<IAsyncConnection>.Empty;
		streamProvider = Option<IStreamProvider>.Empty;
	}

	/// <summary>
	/// Accepts either shape CreateAsyncResult can return, a TaskAsyncResult or the task itself, and
	/// blocks until the task completes.
	/// </summary>
	private static T0 EndOperation<T0>(IAsyncResult asyncResult)
	{
		if (asyncResult == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(59108));
		}
		try
		{
			TaskAsyncResult taskAsyncResult = asyncResult as TaskAsyncResult;
			Task<T0> task = ((taskAsyncResult == null) ? ((Task<T0>)asyncResult) : ((Task<T0>)taskAsyncResult.Task));
			TaskExtensions2.WaitFirstException(task);
			return task.Result;
		}
		catch (AlertException ex)
		{
			throw ToTlsException(ex);
		}
	}

	/// <summary>
	/// With a state object the task is wrapped so the result carries that state; without one the
	/// task itself is the IAsyncResult.
	/// </summary>
	private static IAsyncResult CreateAsyncResult(AsyncCallback asyncCallback, object state, Task task)
	{
		IAsyncResult asyncResult;
		if (state != null)
		{
			asyncResult = new TaskAsyncResult(task, state);
		}
		else
		{
			asyncResult = task;
		}
		if (asyncCallback != null)
		{
			// The callback receives the same object the caller got back, so it can pass it to the
			// matching End method.
			task.ContinueWith(t => asyncCallback(asyncResult));
		}
		return asyncResult;
	}

	private static int ReadEmptyStream()
	{
		return ZeroReadStream.Instance.GetBufferedCountAsync().Result;
	}

	/// <summary>
	/// Waits for the stream's CompletionTask first; if no stream provider is set, the count comes
	/// from ZeroReadStream.
	/// </summary>
	private int GetBufferedCount(IAsyncConnection stream)
	{
		WaitForOpen(stream);
		if (!streamProvider.IsSome)
		{
			return ReadEmptyStream();
		}
		return streamProvider.GetValue().GetBufferedCountAsync().Result;
	}

	private static void WaitForOpen(IAsyncConnection stream)
	{
		TaskExtensions2.WaitFirstException(stream.CompletionTask);
	}

	/// <summary>
	/// Throws NotSupportedException when the socket does not implement IAsyncSocket.
	/// </summary>
	private T0 InvokeOnAsyncSocket<T0>(Func<IAsyncSocket, T0> function)
	{
		Option<IAsyncSocket> asyncSocket = getStreamInfo();
		if (asyncSocket.IsSome)
		{
			return function(asyncSocket.GetValue());
		}
		throw new NotSupportedException(StringLookup.GetString(525));
	}

	/// <summary>
	/// Without TLS the raw socket's Available is used, which needs an IAsyncSocket; with TLS the
	/// session's buffered count is used.
	/// </summary>
	private int GetAvailable()
	{
		if (!tlsStream.IsSome)
		{
			return InvokeOnAsyncSocket<int>(asyncSocket => asyncSocket.Available);
		}
		return GetBufferedCount(tlsStream.GetValue());
	}

	/// <summary>
	/// A socket that reports closed still counts as open while bytes remain to be read.
	/// </summary>
	public SocketState GetState()
	{
		try
		{
			if (ProxyResolver.ResolveStatus(socket) == SocketState.Open || HasAvailableData())
			{
				return SocketState.Open;
			}
			return SocketState.Closed;
		}
		catch (AlertException ex)
		{
			throw ToTlsException(ex);
		}
	}

	private bool HasAvailableData()
	{
		return GetAvailable() > 0;
	}

	/// <summary>
	/// The host name is recorded before connecting so a later handshake can use it.
	/// </summary>
	public IAsyncResult BeginConnect(EndPoint endpoint, AsyncCallback asyncCallback, object state)
	{
		SetHostName(endpoint);
		return InvokeOnAsyncSocket<IAsyncResult>(asyncSocket => asyncSocket.BeginConnect(endpoint, asyncCallback, state));
	}

	public IAsyncResult BeginConnect(string host, int port, AsyncCallback asyncCallback, object state)
	{
		hostName = new HostName(host);
		return InvokeOnAsyncSocket<IAsyncResult>(asyncSocket => asyncSocket.BeginConnect(host, port, asyncCallback, state));
	}

	public void EndConnect(IAsyncResult ar)
	{
		// The action is turned into a function returning UnitValue so it can go through
		// InvokeOnAsyncSocket.
		Action<IAsyncSocket> action = asyncSocket => asyncSocket.EndConnect(ar);
		InvokeOnAsyncSocket<UnitValue>(DelegateExtensions.ToFuncWithArgument<IAsyncSocket>(action));
	}

	/// <summary>
	/// The listening and accepting calls go to the underlying socket; the sockets they return are
	/// not wrapped in TLS.
	/// </summary>
	public EndPoint GetRemoteEndPoint(ISocket listener)
	{
		return InvokeOnAsyncSocket<EndPoint>(asyncSocket => asyncSocket.GetRemoteEndPoint(listener));
	}

	public IAsyncResult BeginAccept(ISocket listener, AsyncCallback callback, object state)
	{
		return InvokeOnAsyncSocket<IAsyncResult>(asyncSocket => asyncSocket.BeginAccept(listener, callback, state));
	}

	public EndPoint EndAccept(IAsyncResult asyncResult)
	{
		return InvokeOnAsyncSocket<EndPoint>(asyncSocket => asyncSocket.EndAccept(asyncResult));
	}

	public ISocket GetPeer()
	{
		return InvokeOnAsyncSocket<ISocket>(asyncSocket => asyncSocket.GetPeer());
	}

	public IAsyncResult BeginDisconnect(AsyncCallback callback, object state)
	{
		return InvokeOnAsyncSocket<IAsyncResult>(asyncSocket => asyncSocket.BeginDisconnect(callback, state));
	}

	public ISocket EndDisconnect(IAsyncResult asyncResult)
	{
		return InvokeOnAsyncSocket<ISocket>(asyncSocket => asyncSocket.EndDisconnect(asyncResult));
	}

	/// <summary>
	/// Reads from the TLS stream after a handshake has started; before that it reads from the
	/// connection, limited by Timeout.
	/// </summary>
	public IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback asyncCallback, object state)
	{
		Segment<byte> segment = ArrayExtensions.SliceRange<byte>(buffer, offset, size);
		try
		{
			Task task = (tlsStream.IsSome ? ((IAsyncSource)tlsStream.GetValue()).ReadSegmentAsync2((ArraySegment<byte>)segment) : TaskExtensions2.WithTimeout<int>(((IAsyncSource)connection).ReadSegmentAsync2((ArraySegment<byte>)segment), Timeout));
			return CreateAsyncResult(asyncCallback, state, task);
		}
		catch (AlertException ex)
		{
			throw ToTlsException(ex);
		}
	}

	public int EndReceive(IAsyncResult asyncResult)
	{
		return EndOperation<int>(asyncResult);
	}

	/// <summary>
	/// Follows the same routing as SendCore: the TLS stream after a handshake, otherwise the
	/// connection limited by Timeout.
	/// </summary>
	public IAsyncResult BeginSend(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback asyncCallback, object state)
	{
		Segment<byte> segment = ArrayExtensions.SliceRange<byte>(buffer, offset, size);
		try
		{
			Task task = (tlsStream.IsSome ? ((IAsyncReader)tlsStream.GetValue()).ReadSegmentAsync((ArraySegment<byte>)segment) : TaskExtensions2.WithTimeout<int>(((IAsyncReader)connection).ReadSegmentAsync((ArraySegment<byte>)segment), Timeout));
			return CreateAsyncResult(asyncCallback, state, task);
		}
		catch (AlertException ex)
		{
			throw ToTlsException(ex);
		}
	}

	public int EndSend(IAsyncResult asyncResult)
	{
		return EndOperation<int>(asyncResult);
	}

	public async Task HandshakeAsync()
	{
		await TaskExtensions2.ConfigureAwait(StartHandshakeAsync(), false);
	}

	public async Task<int> ReceiveAsync(ArraySegment<byte> segment)
	{
		try
		{
			return await TaskExtensions2.ConfigureAwait2<int>(ReceiveCore(segment.Array, segment.Offset, segment.Count), false);
		}
		catch (AlertException ex)
		{
			throw ToTlsException(ex);
		}
	}

	public async Task<int> SendAsync(ArraySegment<byte> segment)
	{
		try
		{
			return await TaskExtensions2.ConfigureAwait2<int>(SendCore(segment.Array, segment.Offset, segment.Count), false);
		}
		catch (AlertException ex)
		{
			throw ToTlsException(ex);
		}
	}

	/// <summary>
	/// Only shuts down the send direction; the socket and owned session are left for Close or
	/// Dispose.
	/// </summary>
	public async Task CloseAsync()
	{
		try
		{
			await TaskExtensions2.ConfigureAwait(ShutdownAsync(SocketShutdown.Send), false);
		}
		catch (AlertException ex)
		{
			throw ToTlsException(ex);
		}
	}

	/// <summary>
	/// Throws if a handshake was already started and not released.
	/// </summary>
	private async Task StartHandshakeAsync()
	{
		if (!handshakeStarted.TrySet())
		{
			throw new InvalidOperationException(StringLookup.GetString(3226));
		}
		// From here on the settings are read-only.
		certificateValidationInformation = certificateValidationInformation.AsReadOnly();
		TimeoutSet timeouts = new TimeoutSet(Timeout, Timeout, 60000);
		Tls13Configuration configuration = new Tls13Configuration(EntryState.Client, timeouts, TlsCapabilities.GetSupportedVersionCodes(certificateValidationInformation));
		TlsClientSession clientSession = new TlsClientSession(connection, recordProcessor, logSink, configuration);
		// Providers and the stream are published before the handshake message is sent, so the
		// properties read the session while the handshake is under way.
		streamProvider = OptionBase.Some((IStreamProvider)clientSession);
		certificateChainProvider = OptionBase.Some((ICertificateChainProvider)clientSession);
		cipherProvider = OptionBase.Some((ITlsCipherProvider)clientSession);
		Option<IAsyncConnection> stream = OptionBase.Some((IAsyncConnection)clientSession);
		ownedConnection = stream;
		tlsStream = stream;
		HandshakeState handshake = CreateHandshakeState();
		await TaskExtensions2.ConfigureAwait(clientSession.SendMessageAsync(handshake), false);
		// Runs only after the handshake message task completes, and logs the cipher read through
		// Cipher.
		LoggerExtensions.LogFormat(logSink, LogLevel.Info, StringLookup.GetString(28292), StringLookup.GetString(702), new object[] { Cipher });
	}

	/// <summary>
	/// Checks run in a fixed order: receive shutdown throws, end-of-stream returns 0, no TLS layer
	/// reads the socket, otherwise the TLS stream is read.
	/// </summary>
	private Task<int> ReceiveCore(byte[] buffer, int offset, int size)
	{
		Segment<byte> segment = ArrayExtensions.SliceRange<byte>(buffer, offset, size);
		if (receiveShutDown.IsSet)
		{
			throw new TlsException(StringLookup.GetString(26858));
		}
		if (receiveCompleted.IsSet)
		{
			return CompletedTasks.Zero;
		}
		if (!tlsStream.IsSome)
		{
			// The socket read runs synchronously here and its result is wrapped in a completed
			// task.
			return TaskExtensions2.ToTask<int>(socket.Receive(buffer, offset, size, SocketFlags.None));
		}
		return ((IAsyncSource)tlsStream.GetValue()).ReadSegmentAsync2((ArraySegment<byte>)segment);
	}

	private Task<int> SendCore(byte[] buffer, int offset, int size)
	{
		Segment<byte> segment = ArrayExtensions.SliceRange<byte>(buffer, offset, size);
		return tlsStream.IsSome ? ((IAsyncReader)tlsStream.GetValue()).ReadSegmentAsync((ArraySegment<byte>)segment) : TaskExtensions2.WithTimeout<int>(((IAsyncReader)connection).ReadSegmentAsync((ArraySegment<byte>)segment), Timeout);
	}

	/// <summary>
	/// Receive only sets the flag; Send or Both closes the TLS stream when there is one and
	/// otherwise shuts down the socket.
	/// </summary>
	private async Task ShutdownAsync(SocketShutdown how)
	{
		try
		{
			if (how == SocketShutdown.Receive)
			{
				receiveShutDown.TrySet();
				return;
			}
			if (tlsStream.IsSome)
			{
				await TaskExtensions2.ConfigureAwait(((IAsyncReader)tlsStream.GetValue()).CloseAsync2(), false);
				return;
			}
			DelegateExtensions.InvokeSafely(() => socket.Shutdown(how));
		}
		finally
		{
			// In the finally block, so Both blocks later receives even if closing the stream
			// throws.
			if (how == SocketShutdown.Both)
			{
				receiveShutDown.TrySet();
			}
		}
	}

	/// <summary>
	/// Yields a value only when the socket also implements IAsyncSocket, which the forwarding
	/// members need.
	/// </summary>
	private Option<IAsyncSocket> GetAsyncSocket()
	{
		IAsyncSocket asyncSocket = socket as IAsyncSocket;
		if (asyncSocket != null)
		{
			return OptionBase.Some<IAsyncSocket>(asyncSocket);
		}
		return OptionBase.None<IAsyncSocket>();
	}
}
