// Contains exception messages.
internal class ErrorMessages
{
	// Socket.
	public const string ControlSocketNotConnected = "Control socket is not connected.";
	/// <summary>
	/// This is the general counterpart to the control-socket message above. None of the socket
	/// messages from here down to the closed-socket ones contain format placeholders.
	/// </summary>
	public const string SocketNotConnected = "Socket is not connected.";
	public const string SocketAlreadyConnectedOrListening = "The socket is already connected or listening.";
	public const string SocketNotListening = "The socket is not listening.";
	public const string SocketNotAcceptingConnections = "The socket is no longer accepting connections.";
	public const string UnsupportedProtocol = "Unsupported protocol.";
	public const string UnsupportedEndpoint = "Unsupported endpoint.";
	public const string OperationNotAllowedInCurrentState = "Operation is not allowed in the current state.";
	public const string UnableToResolveHostname = "Unable to resolve hostname.";
	/// <summary>
	/// This message states the rule that a control socket must share the socket type and settings
	/// of the socket it controls.
	/// </summary>
	public const string ControlSocketMustMatchType = "A socket of a same socket type and settings must be used as a control socket.";
	public const string OnlyStreamSocketsSupported = "Only stream sockets are supported.";
	public const string NonBlockingSocketsNotSupported = "Non-blocking sockets are not supported.";
	public const string OnlyTcpSocketsSupported = "Only TCP sockets are supported.";
	public const string SocketClosed = "Socket has been closed.";
	public const string SocketAlreadyClosed = "The socket has been already closed.";

	// Socks
	public const string Socks4And5NoIPv6 = "Socks4/Socks5 does not support IPv6 protocol.";

	/// <summary>
	/// This is a composite format string, so it has to go through a formatting call, with {0}
	/// filled by the failing SOCKS4 reply code.
	/// </summary>
	public const string Socks4RequestFailed = "Socks4 request failed with code {0}.";
	/// <summary>
	/// The eight messages from here to the address-type one follow, in order, the SOCKS5 reply
	/// codes 0x01 to 0x08 as labelled in the reply switch of the SOCKS5 handler. The unknown-error
	/// message serves as the fallback.
	/// </summary>
	public const string GeneralServerFailure = "General server failure.";
	public const string ConnectionNotAllowedByRuleset = "Connection not allowed by ruleset.";
	public const string NetworkUnreachable = "Network unreachable.";
	public const string HostUnreachable = "Host unreachable.";
	public const string ConnectionRefused = "Connection refused.";
	public const string TtlExpired = "TTL expired.";
	public const string CommandNotSupported = "Command not supported.";
	public const string AddressTypeNotSupported = "Address type not supported.";
	public const string UnknownError = "Unknown error.";

	/// <summary>
	/// These three describe the address type of a successful SOCKS5 reply, where only an IPv4
	/// address is accepted. Domain names and IPv6 are refused.
	/// </summary>
	public const string ServerReturnedDomainName = "Server returned domain name, but IPv4 address was expected.";
	public const string ServerReturnedIPv6Address = "Server returned IPv6 address, which is not supported yet.";
	public const string UnknownAddressType = "Unknown address type.";
	/// <summary>
	/// These cover a malformed SOCKS5 reply and the outcomes of method negotiation and
	/// username/password authentication.
	/// </summary>
	public const string InvalidSocks5Response = "Invalid Socks5 response.";
	public const string AuthenticationFailed = "Authentication failed.";
	public const string NoAcceptableAuthenticationMethod = "No acceptable authentication method found.";
	public const string Socks5NotSupported = "Socks5 not supported by the Socks server.";

	// Http
	public const string HttpProxyMethodNotSupported = "This method is not supported by a HTTP proxy.";
	public const string InvalidHttpResponse = "Invalid HTTP response.";
	/// <summary>
	/// The placeholders appear in reverse order: {1} is printed first and {0} inside the
	/// parentheses, so the formatting arguments must be supplied in that index order.
	/// </summary>
	public const string HttpProxyErrorReturned = "Error {1} returned by a HTTP proxy ({0}).";

	// OTHER
	public const string IncompleteBlockSent = "An incomplete block of data was sent.";
	/// <summary>
	/// Timeouts during connection setup and timeouts during later operations have separate
	/// messages.
	/// </summary>
	public const string ConnectionAttemptTimedOut = "Connection attempt timed out.";
	public const string OperationTimedOut = "An operation timed out.";
}
