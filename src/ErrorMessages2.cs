/// <summary>
/// Gathers fixed English message texts for socket, protocol, cipher, certificate, chain and timeout
/// failures as compile-time constants, so callers read them through the type name without an
/// instance. Some texts contain composite-format placeholders and must be passed through a
/// formatting call with matching arguments. The rest are used as they stand.
/// </summary>
internal class ErrorMessages2
{
	public const string SocketParametersInUse = "Cannot change parameters that are being used for a socket at the moment.";
	/// <summary>
	/// Needs exactly one format argument, which completes the method name directly after End.
	/// </summary>
	public const string EndAlreadyCalled = "End{0} was already called for this operation.";
	public const string StreamSocketsOnly = "Only stream sockets are supported.";
	public const string NonBlockingNotSupported = "Non-blocking sockets are not supported.";
	public const string TcpSocketsOnly = "Only TCP sockets are supported.";
	public const string CannotListenSecured = "Unable to listen on a secured socket.";
	public const string SocketAlreadySecured = "Socket is already secured.";
	public const string SocketNotSecured = "Socket has not been secured yet.";
	public const string ClientCertificateNoAuthorities = "Certificate policy set to request client certificate, but no accepted certificate authorities were specified.";
	public const string SessionAlreadyCached = "This session was already added into session cache.";
	public const string SecureCommunicationError = "An exception in secure communication has occurred.";
	/// <summary>
	/// The next group separates version failures: not specified or not allowed; not enabled versus
	/// not supported at the client; a higher version than the client requested; and not enabled at
	/// the server.
	/// </summary>
	public const string ProtocolVersionNotSpecified = "TLS/SSL protocol version not specified or not allowed.";
	public const string ServerVersionNotEnabledByClient = "Server is trying to use a version of TLS/SSL protocol that is not enabled at the client.";
	public const string ServerVersionNotSupportedByClient = "Server is trying to use a version of TLS/SSL protocol that is not supported by the client.";
	/// <summary>
	/// Unlike its neighbours, this text names the protocol through a single argument instead of a
	/// fixed phrase.
	/// </summary>
	public const string ServerProtocolNotEnabledByClient = "Server is trying to use {0} protocol that is not enabled at the client.";
	public const string ServerRequestsHigherVersion = "Server is trying to use a higher version of the TLS/SSL protocol that requested by the client.";
	public const string ClientVersionNotEnabledByServer = "Client is trying to use a version of TLS/SSL protocol that is not enabled at the server.";
	public const string UnsupportedProtocolVersion = "Unsupported TLS/SSL protocol version.";
	public const string UnsupportedCipherSuite = "Unsupported cipher suite.";
	public const string UnsupportedMacAlgorithm = "Unsupported MAC algorithm.";
	public const string UnsupportedAlgorithm = "Unsupported algorithm.";
	public const string UnexpectedAlgorithm = "Unexpected algorithm.";
	public const string UnsupportedEntity = "Unsupported entity.";
	public const string UnsupportedKey = "Unsupported key.";
	public const string UnexpectedInput = "Unexpected input.";
	public const string SecureRenegotiationFailed = "Secure renegotiation failure.";
	public const string FinishedWithoutChangeCipherSpec = "Received Finished, but the preceding ChangeCipherSpec was missing.";
	public const string UnknownHandshakeMessage = "Received unknown handshake message.";
	/// <summary>
	/// Takes one argument, the message name, which is inserted between Invalid and message.
	/// </summary>
	public const string InvalidMessage = "Invalid {0} message.";
	public const string InvalidSessionId = "Message with invalid SessionID.";
	public const string InvalidFinishedVerifyData = "Invalid Finished verify data.";
	/// <summary>
	/// These texts distinguish a client that offers nothing usable from local settings that
	/// disabled every usable suite, curve or signature algorithm.
	/// </summary>
	public const string NoSupportedCipher = "Client provided no supported cipher.";
	public const string AllCipherSuitesDisabled = "All usable cipher suites have been disabled.";
	public const string AllEllipticCurvesDisabled = "All usable elliptic curves have been disabled.";
	/// <summary>
	/// Contains a help address but no placeholder, so it is used word for word.
	/// </summary>
	public const string Tls13RequiresEllipticCurves = "TLS 1.3 requires elliptic curve cryptography, which needs a plugin on this platform. See https://www.vendor.example/kb/elliptic-curve-plugins/ for more information.";
	public const string AllSignatureAlgorithmsDisabled = "All usable signature algorithms have been disabled.";
	public const string ClientOnlySslv2 = "Client only supports the deprecated SSL 2.0 protocol";
	/// <summary>
	/// Takes one argument naming what was received.
	/// </summary>
	public const string UnexpectedReceivedItem = "Received unexpected {0}.";
	public const string UnencryptedApplicationData = "Received unencrypted application data.";
	public const string UnsupportedSslv2Message = "Received unsupported and deprecated SSL 2.0 message.";
	public const string ClosedByRemoteEnd = "Connection was closed by the remote connection end.";
	public const string SocketClosed = "Socket was closed.";
	/// <summary>
	/// Like EndAlreadyCalled, its one argument completes a method name after End.
	/// </summary>
	public const string InvalidEndArgument = "Invalid argument for End{0} method.";
	public const string CertificateVerifierError = "An exception occurred in certificate verifier.";
	public const string CertificateRequestHandlerError = "An exception occurred in certificate request handler.";
	/// <summary>
	/// Each rejection text below names one reason the verifier gave for refusing the server
	/// certificate; the last one covers any other reason.
	/// </summary>
	public const string CertificateRejectedAsBad = "Server certificate was rejected by the verifier because it is bad (certificate is corrupt, contains signatures that do not verify correctly, etc.).";
	public const string CertificateRejectedKeyUsage = "Server certificate was rejected by the verifier because of invalid key usage.";
	public const string CertificateRejectedUnsupported = "Server certificate was rejected by the verifier because it is unsupported.";
	public const string CertificateRejectedRevoked = "Server certificate was rejected by the verifier because it is revoked.";
	public const string CertificateRejectedExpired = "Server certificate was rejected by the verifier because it has expired.";
	public const string CertificateRejectedUnknownAuthority = "Server certificate was rejected by the verifier because of an unknown certificate authority.";
	/// <summary>
	/// Takes two arguments in order: first the certificate's common name, then the host name, each
	/// placed inside single quotes.
	/// </summary>
	public const string CertificateNameMismatch = "Server certificate was rejected by the verifier because the certificate's common name '{0}' does not match the hostname '{1}'.";
	public const string CertificateRejectedOther = "Server certificate was rejected by the verifier because of other problem.";
	public const string RevocationCheckFailed = "Unable to perform revocation check of the server certificate.";
	public const string CertificateSignatureUnsupported = "Server certificate signature algorithm is not supported on this platform.";
	/// <summary>
	/// These two texts differ only in the sender, and each takes one argument naming what was
	/// received.
	/// </summary>
	public const string ReceivedFromClient = "Received {0} from a client.";
	public const string ReceivedFromServer = "Received {0} from a server.";
	public const string ServerHelloDoneWithoutCertificate = "Received ServerHelloDone, but the certificate was not received from the server.";
	public const string UnexpectedAnonymousCertificate = "Received unexpected server certificate while negotiating anonymous cipher.";
	public const string UnsuitableServerCertificate = "Received unsuitable server certificate.";
	public const string HandshakePending = "Received ServerHelloDone, but another handshake is already pending.";
	public const string ServerKeyExchangeSignatureUnverified = "Unable to verify ServerKeyExchange signature.";
	public const string ServerKeyExchangeNotFromServer = "ServerKeyExchange message was not sent by the server.";
	public const string InvalidExportableKeyLength = "Invalid key length for exportable cipher.";
	public const string SilentUnprotectInProgress = "Silent unprotect is not possible at the moment, because sending or receiving is in progress.";
	/// <summary>
	/// There are two timeout texts: one for an operation that ran past its limit, and one for a
	/// limit value outside the accepted range.
	/// </summary>
	public const string OperationTimedOut = "The operation was not completed within the specified time limit.";
	public const string TimeoutOutOfRange = "Timeout is out of range of valid values.";
	/// <summary>
	/// Both texts concern a certificate chain: one for a chain with no entries, one for a first
	/// certificate without its private key.
	/// </summary>
	public const string ChainEmpty = "The chain is empty.";
	public const string FirstCertificateNoPrivateKey = "The first certificate in the chain does not have an associated private key.";
	public const string UnsupportedSocketOperation = "The operation is not supported on the underlying socket type.";
	public const string WeakDiffieHellmanPrime = "Ephemeral Diffie-Hellman prime received from the server is considered weak.";
	public const string UnsupportedCurve = "Unsupported curve.";
	public const string ServerCertificateKeyMissing = "Server certificate with a private key not specified.";

	/// <summary>
	/// The private constructor keeps the type from being instantiated; only its constants are meant
	/// for use.
	/// </summary>
	private ErrorMessages2()
	{
	}
}
