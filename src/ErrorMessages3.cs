/// <summary>
/// Holds the error message texts for SSH and SFTP connection, channel, packet, key-exchange,
/// compression and authentication failures as string constants. Some are composite format strings
/// with numbered placeholders that must be filled before display. The private constructor prevents
/// instances.
/// </summary>
internal class ErrorMessages3
{

    /// <summary>
    /// Composite format: {0} receives the packet that was not expected.
    /// </summary>
    public const string UnexpectedPacket = "Unexpected packet {0}.";

    /// <summary>
    /// Composite format: {0} receives the packet that is not supported.
    /// </summary>
    public const string UnsupportedPacket = "Unsupported packet {0}.";

    public const string WindowOverflow = "Window overflow.";

    /// <summary>
    /// Takes two arguments: the text after "channel;" fills {0} and the sentence after it fills
    /// {1}.
    /// </summary>
    public const string CannotOpenChannel = "Cannot open channel; {0}. {1}.";

    public const string OnlySessionChannels = "This method can only open session channels.";

    public const string ChannelClosed = "The channel has been closed.";

    public const string RequestFailed = "The request has failed.";

    /// <summary>
    /// Composite format: {0} is the request name, shown between apostrophes; \' in a C# string is
    /// just an apostrophe.
    /// </summary>
    public const string RequestNamedFailed = "The \'{0}\' request has failed.";

    public const string ChannelNotConnected = "The channel is not connected.";

    /// <summary>
    /// Text without placeholders, used as written.
    /// </summary>
    public const string PortAlreadyForwarded = "The specified port is already forwarder.";

    public const string ForwardingHandleInvalid = "The specified forwarding handle is no longer valid.";

    public const string PortForwardingStartFailed = "Unable to start port forwarding.";

    public const string PortForwardingStopFailed = "Unable to stop port forwarding.";

    public const string ParametersInUse = "Cannot change parameters that are being used for a session.";

    public const string ConnectionClosedByServer = "The connection was closed by the server.";

    public const string ConnectionAborted = "The connection was aborted.";

    public const string ConnectionLost = "The connection was lost.";

    public const string SshConnectionFailed = "The SSH connection failed.";

    public const string MissingReadState = "Missing read state.";

    public const string InvalidSessionState = "Cannot perform requested operation in current session state.";

    public const string PacketForUnknownChannel = "Packet for non-existent channel received.";

    public const string ServiceNotImplemented = "Requested service is not implemented.";

    /// <summary>
    /// Composite format: {0} is the kind of message, inserted before the word "message".
    /// </summary>
    public const string UnexpectedMessage = "Unexpected {0} message received.";

    public const string DuplicateNewKeys = "Duplicate SSH_MSG_NEWKEYS received.";

    public const string AlreadyConnected = "The session has already been connected.";

    public const string UnsupportedProtocolVersion = "Unsupported protocol version.";

    public const string WelcomeTooLong = "Welcome message is too long.";

    /// <summary>
    /// Composite format: {0} names the algorithm category inserted before "algorithm".
    /// </summary>
    public const string NoCommonAlgorithm = "The client and the server have no common {0} algorithm.";

    public const string NegotiationFailed = "Negotiation failed.";

    public const string ServerKeyRejected = "The server key was rejected by the client.";

    public const string AlreadyAuthenticated = "Already authenticated.";

    public const string AuthenticationInProgress = "Authentication is already in progress.";

    public const string PasswordChangeRequired = "The user must change the password first.";

    /// <summary>
    /// Composite format: {0} receives the list of methods shown as supported.
    /// </summary>
    public const string NoSupportedAuthMethod = "No suitable authentication method is supported. Supported methods: \'{0}\'.";

    public const string InteractiveAuthRejected = "Interactive authentication announced but rejected.";

    /// <summary>
    /// Composite format: {0} receives the further methods the server still requires.
    /// </summary>
    public const string PartialAuthentication = "Authentication was partially successful, but server requires additional authentication with: \'{0}\'.";

    /// <summary>
    /// Takes two arguments: {0} is the prompt text and {1} the pass number.
    /// </summary>
    public const string PromptNeedsEvent = "Authentication prompt \'{0}\' (pass {1}) cannot be answered programmatically. Use AuthenticationRequest event instead.";

    public const string InteractiveHandlerMissing = "Interactive authentication cannot continue due to missing request handler.";

    public const string AuthenticationCanceled = "Authentication canceled.";

    public const string AuthenticationRejected = "Authentication attempt rejected by the server.";

    public const string KeyOrPasswordRequired = "Either private key or password must be specified.";

    public const string PacketSendFailed = "Error while sending packet.";

    public const string DataReceiveFailed = "Error while receiving data.";

    /// <summary>
    /// Plain text; unlike the formatted messages, it needs no arguments.
    /// </summary>
    public const string HostKeyAlgorithmMismatch = "Host key algorithm mismatch.";

    public const string ServerSignatureInvalid = "Server signature is not valid.";

    public const string MissingAlgorithm = "Missing algorithm.";

    public const string UnsupportedHostKeyAlgorithm = "Unsupported host key algorithm.";

    public const string UnsupportedHashAlgorithm = "Unsupported hash algorithm.";

    public const string InvalidBase64 = "Invalid Base-64 encoding.";

    public const string BadCredentials = "A supplied password or user name is incorrect.";

    public const string UserNameRejected = "A supplied user name not accepted by the server.";

    public const string CredentialsRejected = "Supplied credentials not accepted by the server.";

    public const string PublicKeyRejected = "A public key corresponding to the supplied private key was not accepted by the server or the user name is incorrect.";

    public const string PasswordNotAcceptable = "The password was not changed because the new password was not acceptable.";

    public const string PasswordNotChanged = "The password has not been changed. Either password changing was not supported, or the old password was bad.";

    public const string PasswordChangedAuthFailed = "Password was changed but authentication was failed for another reason.";

    public const string UnsupportedGssapiMechanism = "Unsupported GSSAPI mechanism.";

    public const string GssapiHostnameRequired = "The target hostname needs to be specified.";

    public const string NoSupportedGssapiAlgorithm = "None of the specified GSSAPI algorithms is supported.";

    public const string GssapiRefused = "GSSAPI authentication refused by the server.";

    public const string GssapiFailed = "GSSAPI authentication failed.";

    public const string InvalidDecoderState = "Invalid decoder state.";

    /// <summary>
    /// Composite format: {0} is the size in bytes of the packet that was received.
    /// </summary>
    public const string PacketTooLong = "Received a packet that is too long - {0} bytes.";

    /// <summary>
    /// Composite format: {0} is the size in bytes of the packet that was to be sent.
    /// </summary>
    public const string SendPacketTooLong = "Attempt to send a packet that is too long - {0} bytes.";

    public const string InvalidPacket = "Received invalid packet.";

    public const string InvalidDataPacket = "Received invalid data packet.";

    public const string InvalidMac = "Message authentication code is invalid.";

    public const string OperationTimeout = "The operation was not completed within the specified time limit.";

    /// <summary>
    /// Tells the user to use another component when the peer speaks FTP instead of SSH.
    /// </summary>
    public const string FtpNotSupported = "Rebex SFTP/SSH does not support FTP or FTP/SSL protocol. Use Rebex FTP/SSL component instead.";

    public const string SmtpNotSupported = "Rebex SFTP/SSH does not support SMTP protocol. Use Rebex Secure Mail component instead.";

    /// <summary>
    /// Adds a hint that the server may not be an SSH or SFTP server.
    /// </summary>
    public const string ConnectionClosedNotSsh = "The connection was closed by the server. Make sure you are connecting to an SSH or SFTP server.";

    /// <summary>
    /// Used when no welcome message arrived in time; it carries the same hint about the server
    /// type.
    /// </summary>
    public const string WelcomeTimeout = "Timeout exceeded while waiting for welcome message. Make sure you are connecting to an SSH or SFTP server.";

    public const string UnsupportedCompression = "Unsupported compression stream.";

    public const string CompressionFailed = "Error while compressing data.";

    public const string DecompressionFailed = "Error while decompressing data.";

    public const string DecryptionFailed = "Error while decrypting data.";

    public const string NotConnectedToServer = "Not connected to the server.";

    public const string WeakDiffieHellmanPrime = "Diffie-Hellman prime received from the server is considered weak.";

    public const string ServerKeyCheckFailed = "Error while checking server key.";

    /// <summary>
    /// Takes three arguments: {0} is the party owning the key, {1} its RSA size in bits and {2} the
    /// required minimum in bits.
    /// </summary>
    public const string WeakRsaKey = "The {0}\'s RSA key ({1} bits) is weaker than expected minimum ({2} bits).";

    public const string ServerKeyUnsupported = "Private key is not supported by the server.";

    /// <summary>
    /// A private constructor with no body keeps the class from being instantiated; the constants
    /// are read through the type.
    /// </summary>
    private ErrorMessages3()
    {
    }
}
