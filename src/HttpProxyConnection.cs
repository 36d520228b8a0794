/*
 * Opens plain or TLS connections for an HttpClientBase and maps their failures onto HttpException
 * statuses. The constructor turns host, port and scheme into the base Uri and stores the socket
 * factory after passing it through ProxyResolver. CreateConnection connects a socket, optionally
 * wraps it in TlsSocket3, and records the resulting connection, TLS session and cipher. These
 * fields back the TLS properties. CreateResponseStream later detaches the socket from the reader
 * and hands it back with the bytes the reader had already buffered.
 */
using System;
using Rebex.Net;

internal class HttpProxyConnection : HttpClientBase
{
	private readonly ISocketFactory _socketFactory;
	private ITimedStream _connection;
	private TlsSession _tlsSession;
	private TlsCipher _tlsCipher;
	private TlsSettings _settings;

	public TlsSettings Settings
	{
		get => _settings;
		set => _settings = value;
	}

	public TlsSocket3 TlsConnection
	{
		get => _connection as TlsSocket3;
	}

	public TlsSession TlsSession
	{
		get
		{
			// The session is fetched lazily only when the legacy-handshake setting is on and
			// nothing was captured at connect time. Settings must be non-null here.
			if (_tlsSession == null && Settings.UseLegacyHandshake)
			{
				if (_connection is TlsSocket3 socket)
				{
					_tlsSession = socket.Session;
				}
			}
			return _tlsSession;
		}
	}

	public TlsCipher TlsCipher => _tlsCipher;

	private static Uri CreateUri(string host, int port, bool secure)
	{
		if (string.IsNullOrEmpty(host))
		{
			throw new ArgumentException(StringLookup.GetString(29646), StringLookup.GetString(29684));
		}
		// Accepts only 1 through 65535, so 0 and negative ports are rejected before any Uri is
		// built.
		if (port <= 0 || port > 65535)
		{
			throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(29679), port, StringLookup.GetString(29674));
		}
		try
		{
			// secure selects a looked-up prefix, otherwise an empty one. A host that still cannot
			// form a Uri is reported as an ArgumentException naming the same parameter as an empty
			// host.
			return new Uri(StringUtilities.Format(StringLookup.GetString(29572), secure ? StringLookup.GetString(29617) : "", host, port));
		}
		catch (UriFormatException)
		{
			throw new ArgumentException(StringLookup.GetString(29615), StringLookup.GetString(29684));
		}
	}
	public HttpProxyConnection(string host, int port, bool secure, ISocketFactory socketFactory)
		: base(CreateUri(host, port, secure))
	{
		// This check runs only after the base constructor has already built the Uri from
		// CreateUri.
		if (socketFactory != null)
		{
			_socketFactory = ProxyResolver.GetProxyFactory(socketFactory, LogSource);
			return;
		}
		throw new ArgumentNullException(StringLookup.GetString(31834));
	}

	protected override ITimedStream CreateConnection(string host, int port, bool secure)
	{
		ISocket socket = _socketFactory.CreateSocket();
		socket.Timeout = Timeout;
		socket.Connect(host, port);
		if (secure)
		{
			// The TLS layer gets the same timeout, log source and Settings before OpenChannel.
			// Session and cipher are captured straight after the channel opens.
			TlsSocket3 tls = TlsSocket3.Wrap(socket);
			tls.Timeout = Timeout;
			tls.LogWriter = LogSource;
			tls.SecurityParameters = Settings;
			tls.OpenChannel();
			socket = tls;
			_connection = tls;
			_tlsSession = tls.Session;
			_tlsCipher = tls.Cipher;
		}
		else
		{
			// A plain connection clears the values left by any earlier TLS connection, so the TLS
			// properties do not report that older connection.
			_connection = null;
			_tlsSession = null;
			_tlsCipher = null;
		}
		ITimedStream result = socket as ITimedStream;
		// A socket that is not an ITimedStream is wrapped in SocketAdapter, and the adapter
		// replaces _connection. TlsConnection is therefore non-null only when the TLS socket
		// itself is an ITimedStream.
		if (result == null)
		{
			SocketAdapter adapter = new SocketAdapter(socket);
			result = adapter;
			_connection = adapter;
		}
		return result;
	}

	private static bool IsCertificateAlert(TlsException exception)
	{
		// Returns true only for the six certificate-related alert codes. An exception with no
		// Alert counts as not certificate-related.
		Alert alert = exception.Alert;
		if (alert != null)
		{
			switch ((AlertCode)alert.Description)
			{
			case AlertCode.BadCertificate:
			case AlertCode.UnsupportedCertificate:
			case AlertCode.CertificateRevoked:
			case AlertCode.CertificateExpired:
			case AlertCode.CertificateUnknown:
			case AlertCode.UnknownCa:
				return true;
			}
		}
		return false;
	}

	public override bool IsRetryableException(Exception exception)
	{
		if (exception is TlsException tlsException)
		{
			// TLS failures are retryable unless they carry a certificate alert. Every other
			// exception is left to the base rule.
			return !IsCertificateAlert(tlsException);
		}
		return base.IsRetryableException(exception);
	}

	private static HttpExceptionStatus MapProxyStatus(ProxySocketExceptionStatus status)
	{
		switch (status)
		{
		case ProxySocketExceptionStatus.ConnectFailure:
			return HttpExceptionStatus.ConnectFailure;
		case ProxySocketExceptionStatus.ConnectionClosed:
			return HttpExceptionStatus.ConnectionClosed;
		case ProxySocketExceptionStatus.NameResolutionFailure:
			return HttpExceptionStatus.NameResolutionFailure;
		case ProxySocketExceptionStatus.ProxyNameResolutionFailure:
			return HttpExceptionStatus.ProxyNameResolutionFailure;
		case ProxySocketExceptionStatus.ReceiveFailure:
			return HttpExceptionStatus.ReceiveFailure;
		case ProxySocketExceptionStatus.SendRetryTimeout:
		// Both timeout kinds collapse to Timeout. Any status not listed here becomes UnknownError.
		case ProxySocketExceptionStatus.Timeout:
			return HttpExceptionStatus.Timeout;
		case ProxySocketExceptionStatus.ServerProtocolViolation:
			return HttpExceptionStatus.ServerProtocolViolation;
		default:
			return HttpExceptionStatus.UnknownError;
		}
	}

	protected override HttpException CreateException(string message, HttpExceptionStatus status, Exception innerException)
	{
		if (innerException is ProxySocketException proxyException)
		{
			// For a proxy socket failure, its own message and mapped status replace the message
			// and status passed in.
			status = MapProxyStatus(proxyException.Status);
			return new HttpException(innerException.Message, status, innerException);
		}
		if (innerException is TlsException tlsException)
		{
			// A certificate alert becomes TrustFailure. Any other TLS failure becomes
			// SecureChannelFailure.
			return new HttpException(innerException.Message, IsCertificateAlert(tlsException) ? HttpExceptionStatus.TrustFailure : HttpExceptionStatus.SecureChannelFailure, innerException);
		}
		return base.CreateException(message, status, innerException);
	}

	public IConnection CreateResponseStream()
	{
		SocketReader reader = DetachSocketReader();
		// Detaching returns the stream plus whatever bytes the reader had already buffered.
		// BufferedPrefixStream serves those bytes before reading the socket, so none are lost. The
		// socket is taken directly if the stream is an ISocket, or unwrapped from a SocketAdapter.
		// Anything else throws NotSupportedException.
		ITimedStream stream = reader.Detach(out ArraySegment<byte> buffered);
		ISocket socket = stream as ISocket;
		if (socket == null)
		{
			SocketAdapter adapter = stream as SocketAdapter;
			if (adapter == null)
			{
				throw new NotSupportedException(StringLookup.GetString(31820));
			}
			socket = adapter.GetSocket();
		}
		IConnection connection = new StreamWrapper(socket);
		return new BufferedPrefixStream(connection, buffered);
	}
}
