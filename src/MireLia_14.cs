/*
 * Collects the shared vocabulary of the networking layer. It holds enums for socket, proxy, TLS
 * and SSH settings and for status and error codes, and string tables of algorithm and ALPN
 * identifiers. It also declares the socket and data-connection interfaces, with blocking,
 * Begin/End and Task-based I/O, and delegate types for authentication, resolution, connection and
 * error callbacks. Several enums reuse one numeric range for two sets of names, so a single value
 * carries two names and only the code that reads it says which applies. Byte-based enums keep
 * their codes within one byte. Within each set of names, the Flags enums give single options
 * distinct bits so they combine with |.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;

/// <summary>
/// ConnectFlags has only None, so every declared value and default(ConnectFlags) are zero.
/// </summary>
internal enum ConnectFlags
{
	None
}

/// <summary>
/// These attributes hide the interface from IntelliSense and from designer property grids; it stays
/// fully usable from code.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
[Browsable(false)]
internal interface IAsyncSocket : ISocket
{
	ConnectionEndPoints EndPoints { get; }

	int Available { get; }

	SocketState GetState();

	/// <summary>
	/// The Begin/End pairs follow the asynchronous programming model: the IAsyncResult returned by
	/// a Begin call is the token that must be handed to the matching End call.
	/// </summary>
	IAsyncResult BeginConnect(System.Net.EndPoint remoteEndPoint, AsyncCallback callback, object state);

	IAsyncResult BeginConnect(string host, int port, AsyncCallback callback, object state);

	void EndConnect(IAsyncResult asyncResult);

	System.Net.EndPoint GetRemoteEndPoint(ISocket socket);

	ISocket GetPeer();

	IAsyncResult BeginReceive(byte[] buffer, int offset, int count, System.Net.Sockets.SocketFlags flags, AsyncCallback callback, object state);

	int EndReceive(IAsyncResult asyncResult);

	IAsyncResult BeginSend(byte[] buffer, int offset, int count, System.Net.Sockets.SocketFlags flags, AsyncCallback callback, object state);

	int EndSend(IAsyncResult asyncResult);

	IAsyncResult BeginAccept(ISocket listener, AsyncCallback callback, object state);

	System.Net.EndPoint EndAccept(IAsyncResult asyncResult);

	IAsyncResult BeginDisconnect(AsyncCallback callback, object state);

	ISocket EndDisconnect(IAsyncResult asyncResult);
}

internal interface ISocketEventSink
{
	void OnSocketAssigned(System.Net.Sockets.Socket socket);

	void OnLog(Rebex.LogLevel level, string message, Exception error);
}

internal interface IConnectionProbe
{
	bool IsAlive();

	ISocket Peer { get; }
}

internal enum CloseReason
{
	Normal,
	Forced
}

/// <summary>
/// The values are implicit, None 0 through AsyncError 17; inserting a member shifts every later
/// value, which matters wherever a code is stored or cast from an int.
/// </summary>
internal enum ErrorCode3
{
	None,
	Timeout,
	Refused,
	Reset,
	Unreachable,
	Protocol,
	Auth,
	Cancelled,
	Rejected,
	Quota,
	Unknown,
	ConnectionClosed,
	ConnectFailure,
	SocketError,
	NameResolutionFailure,
	ProtocolError,
	ProtocolViolation,
	AsyncError
}

/// <summary>
/// The byte codes are explicit 1, 3 and 4, so casting a byte such as 2 gives an unnamed value that
/// Enum.IsDefined reports as false.
/// </summary>
internal enum HashAlgorithm2 : byte
{
	IPv4 = 1,
	DomainName = 3,
	IPv6 = 4
}

internal enum PacketType2 : byte
{
	NoAuthentication,
	GssApi,
	UserNamePassword,
	/// <summary>
	/// NoAcceptableMethods is 255, the largest value that fits in the byte base type.
	/// </summary>
	NoAcceptableMethods = 255
}

internal enum MacAlgorithm : byte
{
	Connect = 1,
	Bind,
	UdpAssociate
}

/// <summary>
/// The codes 0 to 8 come from declaration order alone, so reordering members changes the byte each
/// name stands for.
/// </summary>
internal enum CompressionMethod : byte
{
	Succeeded,
	GeneralFailure,
	ConnectionNotAllowed,
	NetworkUnreachable,
	HostUnreachable,
	ConnectionRefused,
	TtlExpired,
	CommandNotSupported,
	AddressTypeNotSupported
}

internal delegate Task<bool> AuthenticateHandler(string userName, string password);

internal delegate Task<ConnectionInfo> ResolveHandler(System.Net.EndPoint endPoint);

internal delegate PendingConnection ConnectHandler(System.Net.EndPoint endPoint, System.Threading.CancellationToken cancellationToken);

internal delegate bool ErrorHandler(ILogSink log, int attempt, Exception error);

internal enum ShutdownMode2
{
	Read,
	Write,
	Both
}

internal static class KeyExchangeNames
{
	public const string DhGroup1Sha1 = "diffie-hellman-group1-sha1";

	public const string DhGroup14Sha1 = "diffie-hellman-group14-sha1";

	public const string DhGroupExchangeSha1 = "diffie-hellman-group-exchange-sha1";

	public const string DhGroupExchangeSha256 = "diffie-hellman-group-exchange-sha256";

	public const string EcdhNistp256 = "ecdh-sha2-nistp256";

	public const string EcdhNistp384 = "ecdh-sha2-nistp384";

	public const string EcdhNistp521 = "ecdh-sha2-nistp521";

	public const string Curve25519Libssh = "curve25519-sha256@libssh.org";

	public const string Curve25519Sha256 = "curve25519-sha256";

	public const string Aes256Gcm = "aes256-gcm@openssh.com";

	public const string Aes128Gcm = "aes128-gcm@openssh.com";

	public const string ChaCha20Poly1305 = "chacha20-poly1305@openssh.com";
}

internal enum ChannelKind
{
	Data = 1,
	Control
}

internal enum SignatureMode
{
	Rsa,
	Dsa
}

internal enum TransferDirection2
{
	Upload,
	Download,
	Both
}

/// <summary>
/// ReadOnly 1, Hidden 2, Execute 4 and Directory 8 are single bits, and All is 15 = 1|2|4|8; for
/// example ReadOnly | Directory is 9.
/// </summary>
[Flags]
public enum ItemAttributes
{
	None,
	ReadOnly,
	Hidden,
	Execute = 4,
	Directory = 8,
	All = 15
}

/// <summary>
/// Nagle is bit 0, and the other options start at bit 16 (65536) and double up to Linger at
/// 1048576, leaving bits 1 to 15 unused.
/// </summary>
[Flags]
internal enum SocketOptions
{
	None = 0,
	Nagle = 1,
	ReuseAddress = 65536,
	NoDelay = 131072,
	KeepAlive = 262144,
	DualMode = 524288,
	Linger = 1048576
}

internal static class ExtendedOptions
{
	/// <summary>
	/// C# allows adding an int to an enum and keeps the enum type: Linger 1048576 + 1048576 =
	/// 2097152, the next bit above Linger.
	/// </summary>
	public const SocketOptions Extended = SocketOptions.Linger + 1048576;
}

/// <summary>
/// Unknown sits below None at -1; from None 0 the values count up, so Verbose is 7, and Level8 to
/// Level15 carry the numbers 8 to 15 in their names.
/// </summary>
internal enum ErrorLevel
{
	Unknown = -1,
	None,
	Info,
	Warning,
	Error,
	Fatal,
	Debug,
	Trace,
	Verbose,
	Level8,
	Level9,
	Level10,
	Level11,
	Level12,
	Level13,
	Level14,
	Level15
}

/// <summary>
/// Failed is set to 4, so 3 has no name and Aborted follows at 5.
/// </summary>
internal enum StatusCode
{
	Ok,
	Pending,
	Partial,
	Failed = 4,
	Aborted
}

internal enum TraceMode
{
	Off,
	On
}

internal enum KeepAliveMode
{
	Off,
	Idle,
	Active
}

internal enum CompressionLevel3
{
	None,
	Fast,
	Best
}

internal enum OperationPriority
{
	Low,
	Normal,
	High
}

/// <summary>
/// AccessMode has no Flags attribute and Read is 0, so Read cannot be found by masking; Delete is
/// 4, leaving 3 unnamed.
/// </summary>
public enum AccessMode
{
	Read,
	Write,
	Execute,
	Delete = 4
}

public enum LockMode
{
	None,
	Shared,
	Exclusive
}

internal interface ISecurityContext
{
	void ConfigureTls(KeyExchangeContext context);

	Rebex.Net.SslSettings SslSettings { get; }

	bool IsTlsEnabled { get; }
}

internal enum AuthMethod
{
	None,
	Password,
	PublicKey
}

/// <summary>
/// ALPN protocol identifiers; the TLS ALPN extension matches them as exact byte strings, so
/// spelling and case must stay as written.
/// </summary>
internal static class AlpnProtocols
{
	public const string Http09 = "http/0.9";

	public const string Http10 = "http/1.0";

	public const string Http11 = "http/1.1";

	public const string Spdy1 = "spdy/1";

	public const string Spdy2 = "spdy/2";

	public const string Spdy3 = "spdy/3";

	public const string StunTurn = "stun.turn";

	public const string StunNatDiscovery = "stun.nat-discovery";

	public const string Http2 = "h2";

	public const string Http2Cleartext = "h2c";

	public const string WebRtc = "webrtc";

	public const string CWebRtc = "c-webrtc";

	public const string Ftp = "ftp";

	public const string Imap = "imap";

	public const string Pop3 = "pop3";

	public const string ManageSieve = "managesieve";

	public const string Coap = "coap";

	public const string XmppClient = "xmpp-client";

	public const string XmppServer = "xmpp-server";
}

/// <summary>
/// Sent and Received reuse 1 and 2, the values of Http and Socks. A switch cannot list both names
/// of one value as case labels, and ToString on 1 may print either name.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
[Browsable(false)]
internal enum ProxyType2
{
	None,
	Http,
	Socks,
	/// <summary>
	/// Direction of a TLS debug event (TlsDebugEventArgs.Source); callers use these names.
	/// </summary>
	Sent = 1,
	Received = 2
}

[EditorBrowsable(EditorBrowsableState.Never)]
[Browsable(false)]
internal enum SslVersion
{
	/// <summary>
	/// Ssl3 is 0 and the others are 2 and 4 without a Flags attribute, so they are compared as
	/// whole values.
	/// </summary>
	Ssl3,
	Tls10 = 2,
	Tls11 = 4
}

internal enum RetryPolicy
{
	None,
	Fixed,
	Exponential
}

/// <summary>
/// A single connection that exposes blocking Send and Receive, Begin/End I/O and TLS state
/// (session, cipher, certificate chains, settings) through one object.
/// </summary>
internal interface IDataConnection : IDisposable
{
	event EventHandler<TlsDebugEventArgs> TlsDebug;

	System.Net.Sockets.Socket Socket { get; }

	int Timeout { get; set; }

	System.Net.EndPoint LocalEndPoint { get; }

	System.Net.EndPoint RemoteEndPoint { get; }

	ConnectionEndPoints EndPoints { get; }

	bool IsConnected { get; }

	int Available { get; }

	string SessionId { get; }

	Rebex.Net.TlsSession Session { get; }

	Rebex.Net.TlsCipher Cipher { get; }

	Rebex.Security.Certificates.CertificateChain ServerCertificateChain { get; }

	Rebex.Security.Certificates.CertificateChain ClientCertificateChain { get; }

	bool IsSecure { get; }

	KeyUsage Mode { get; }

	AuthState ExchangeMode { get; }

	TlsSettings Settings { get; set; }

	Rebex.Net.TlsDebugLevel DebugLevel { get; set; }

	Rebex.ILogWriter LogWriter { get; set; }

	Rebex.Net.ISocketFactory SocketFactory { get; }

	SocketState GetState();

	/// <summary>
	/// Poll takes its wait in microseconds, so 1,000,000 means one second.
	/// </summary>
	bool Poll(int microseconds, System.Net.Sockets.SelectMode flags);

	/// <summary>
	/// The Send overloads mirror the Receive overloads one for one. Both return an int count.
	/// </summary>
	int Send(byte[] buffer);

	int Send(byte[] buffer, System.Net.Sockets.SocketFlags flags);

	int Send(byte[] buffer, int count, System.Net.Sockets.SocketFlags flags);

	int Send(byte[] buffer, int offset, int count);

	int Send(System.ArraySegment<byte> buffer);

	int Receive(byte[] buffer);

	int Receive(byte[] buffer, System.Net.Sockets.SocketFlags flags);

	int Receive(byte[] buffer, int count, System.Net.Sockets.SocketFlags flags);

	int Receive(byte[] buffer, int offset, int count);

	int Receive(System.ArraySegment<byte> buffer);

	void Handshake();

	void Renegotiate();

	void ReleaseLayers();

	void Connect(System.Net.EndPoint remoteEndPoint);

	void Connect(string host, int port);

	IAsyncResult BeginConnect(System.Net.EndPoint remoteEndPoint, AsyncCallback callback, object state);

	IAsyncResult BeginConnect(string host, int port, AsyncCallback callback, object state);

	void EndConnect(IAsyncResult asyncResult);

	IAsyncResult BeginAccept(ISocket listener, AsyncCallback callback, object state);

	System.Net.EndPoint EndAccept(IAsyncResult asyncResult);

	IAsyncResult BeginDisconnect(AsyncCallback callback, object state);

	ISocket EndDisconnect(IAsyncResult asyncResult);

	System.Net.EndPoint GetRemoteEndPoint(ISocket socket);

	ISocket GetPeer();

	int Send(byte[] buffer, int offset, int count, System.Net.Sockets.SocketFlags flags);

	IAsyncResult BeginReceive(byte[] buffer, int offset, int count, System.Net.Sockets.SocketFlags flags, AsyncCallback callback, object state);

	int EndReceive(IAsyncResult asyncResult);

	int Receive(byte[] buffer, int offset, int count, System.Net.Sockets.SocketFlags flags);

	IAsyncResult BeginSend(byte[] buffer, int offset, int count, System.Net.Sockets.SocketFlags flags, AsyncCallback callback, object state);

	int EndSend(IAsyncResult asyncResult);

	object GetService(object serviceKey);

	void Shutdown(System.Net.Sockets.SocketShutdown how);

	void Close();
}

/// <summary>
/// The Task-based members take ArraySegment&lt;byte&gt;, which carries array, offset and count as
/// one argument.
/// </summary>
internal interface IAsyncDataConnection : IDataConnection, IDisposable
{
	Task HandshakeAsync();

	Task<int> ReceiveAsync(System.ArraySegment<byte> buffer);

	Task<int> SendAsync(System.ArraySegment<byte> buffer);

	Task CloseAsync();
}

/// <summary>
/// Both sets fit the byte base, and they overlap: ChangeCipherSpec and HelloRequest are 0,
/// ApplicationData and Certificate are 11, Reserved20 and Finished are 20; Heartbeat through
/// Reserved16 take 12 to 16 implicitly.
/// </summary>
internal enum TlsContentType2 : byte
{
	ChangeCipherSpec,
	Alert,
	Handshake,
	ApplicationData = 11,
	Heartbeat,
	Reserved13,
	Reserved14,
	Reserved15,
	Reserved16,
	Reserved20 = 20,
	/// <summary>
	/// The values are the TLS handshake message types; callers use these names.
	/// </summary>
	HelloRequest = 0,
	ClientHello = 1,
	ServerHello = 2,
	Certificate = 11,
	ServerKeyExchange = 12,
	CertificateRequest = 13,
	ServerHelloDone = 14,
	CertificateVerify = 15,
	ClientKeyExchange = 16,
	Finished = 20
}

internal enum RecordFlag : byte
{
	Compressed = 1,
	Encrypted
}

/// <summary>
/// Members after an explicit value count up from it, so DecryptionFailed is 21 and RecordOverflow
/// 22, NoCertificate through DecryptError are 41 to 51, and InsufficientSecurity is 71.
/// </summary>
internal enum AlertCode : byte
{
	CloseNotify,
	UnexpectedMessage = 10,
	BadRecordMac = 20,
	DecryptionFailed,
	RecordOverflow,
	DecompressionFailure = 30,
	HandshakeFailure = 40,
	NoCertificate,
	BadCertificate,
	UnsupportedCertificate,
	CertificateRevoked,
	CertificateExpired,
	CertificateUnknown,
	IllegalParameter,
	UnknownCa,
	AccessDenied,
	DecodeError,
	DecryptError,
	ExportRestriction = 60,
	ProtocolVersion = 70,
	InsufficientSecurity,
	InternalError = 80,
	UserCanceled = 90,
	NoRenegotiation = 100,
	UnsupportedExtension = 110
}

/// <summary>
/// Certificate is 4, so ServerKeyExchange and ServerHelloDone are 5 and 6; the hash names overlap
/// them, for example Md5 equals ClientHello (1) and Sha256 equals Certificate (4).
/// </summary>
internal enum HandshakeType
{
	HelloRequest,
	ClientHello,
	ServerHello,
	Certificate = 4,
	ServerKeyExchange,
	ServerHelloDone,
	/// <summary>
	/// The values are the TLS 1.2 hash algorithm codes; callers use these names.
	/// </summary>
	Md5 = 1,
	Sha1 = 2,
	Sha256 = 4,
	Sha384 = 5,
	Sha512 = 6
}

/// <summary>
/// Rsa, Dsa and Ecdsa equal Pkcs1, Oaep and Pss (1, 2, 3), so a value alone does not tell the two
/// sets apart.
/// </summary>
internal enum PadMode
{
	None,
	Pkcs1,
	Oaep,
	Pss,
	/// <summary>
	/// The values are the TLS 1.2 signature algorithm codes; callers use these names.
	/// </summary>
	Rsa = 1,
	Dsa = 2,
	Ecdsa = 3
}

/// <summary>
/// EcPointFormats is 11 by following SupportedGroups. RenegotiationInfo is 65281, so Alpn needs its
/// explicit 16; left implicit it would be 65282.
/// </summary>
internal enum ExtensionType3
{
	SupportedGroups = 10,
	EcPointFormats,
	SignatureAlgorithms = 13,
	RenegotiationInfo = 65281,
	Alpn = 16
}

/// <summary>
/// Sub23 to Sub29 and the curve names share 23 to 29, each curve equal to the Sub member with its
/// number, for example X25519 equals Sub29.
/// </summary>
internal enum ErrorSubcode
{
	Sub23 = 23,
	Sub24,
	Sub25,
	Sub26,
	Sub27,
	Sub28,
	Sub29,
	/// <summary>
	/// The values are the TLS named curve codes; callers use these names.
	/// </summary>
	None = 0,
	Secp256r1 = 23,
	Secp384r1 = 24,
	Secp521r1 = 25,
	BrainpoolP256r1 = 26,
	BrainpoolP384r1 = 27,
	BrainpoolP512r1 = 28,
	X25519 = 29
}

/// <summary>
/// Client and Server equal DigitalSignature (0) and KeyUsage's KeyEncipherment (1).
/// </summary>
internal enum KeyUsage
{
	DigitalSignature,
	KeyEncipherment,
	CertSign,
	/// <summary>
	/// The TLS connection end; TlsSettings.HandshakeMode and the handshake use these names.
	/// </summary>
	Client = 0,
	Server = 1
}

/// <summary>
/// AuthState has only Initial, so ExchangeMode can only report zero by name.
/// </summary>
internal enum AuthState
{
	Initial
}

internal static class TlsConstants2
{
	/// <summary>
	/// The cast gives a TlsKeyExchangeAlgorithm with integer code 8 whether or not that enum names
	/// it; as a const it is fixed at compile time.
	/// </summary>
	public const Rebex.Net.TlsKeyExchangeAlgorithm KeyExchangeEcdh = (Rebex.Net.TlsKeyExchangeAlgorithm)8;
}

/// <summary>
/// The connection states None to Closed take 0 to 3, the same values as Ssl3 to Tls12.
/// </summary>
internal enum TlsVersion2
{
	Ssl3,
	Tls10,
	Tls11,
	Tls12,
	/// <summary>
	/// Connection states, used by TlsConnectionBase.
	/// </summary>
	None = 0,
	Handshake = 1,
	Secured = 2,
	Closed = 3
}

/// <summary>
/// All is 4503599627370495, that is 2^52 - 1, the low 52 bits. It covers both sets, whose names
/// reuse the bits 1 to 256 pairwise: Read with Secp256r1 up to Import with Ffdhe8192.
/// </summary>
[Flags]
internal enum SecurityFlags : long
{
	None = 0,
	Read = 1,
	Write = 2,
	Execute = 4,
	Encrypt = 8,
	Decrypt = 16,
	Sign = 32,
	Verify = 64,
	Export = 128,
	Import = 256,
	All = 4503599627370495L,
	/// <summary>
	/// Used as the mask of TLS named groups (TlsSettings.ExtensionSet); callers use these names.
	/// </summary>
	Secp256r1 = 1,
	Secp384r1 = 2,
	Secp521r1 = 4,
	X25519 = 8,
	Ffdhe2048 = 16,
	Ffdhe3072 = 32,
	Ffdhe4096 = 64,
	Ffdhe6144 = 128,
	Ffdhe8192 = 256
}

/// <summary>
/// The signature-scheme names reuse 1 through 16384 bit for bit with Ca through Valid, and All is
/// the same 52-bit mask.
/// </summary>
[Flags]
internal enum CertificateFlags : long
{
	None = 0,
	Ca = 1,
	Server = 2,
	Client = 4,
	SelfSigned = 8,
	Expired = 16,
	Revoked = 32,
	Trusted = 64,
	Exportable = 128,
	Archived = 256,
	Hashed = 512,
	Weak = 1024,
	Wildcard = 2048,
	Extended = 4096,
	Limited = 8192,
	Valid = 16384,
	All = 4503599627370495L,
	/// <summary>
	/// Used as the mask of TLS signature schemes (TlsSettings.KeyExchangeMode); callers use these
	/// names.
	/// </summary>
	RsaPkcs1Sha256 = 1,
	RsaPkcs1Sha384 = 2,
	RsaPkcs1Sha512 = 4,
	EcdsaSecp256r1Sha256 = 8,
	EcdsaSecp384r1Sha384 = 16,
	EcdsaSecp521r1Sha512 = 32,
	RsaPssRsaeSha256 = 64,
	RsaPssRsaeSha384 = 128,
	RsaPssRsaeSha512 = 256,
	RsaPssPssSha256 = 512,
	RsaPssPssSha384 = 1024,
	RsaPssPssSha512 = 2048,
	Ed25519 = 4096,
	RsaPkcs1Sha1 = 8192,
	EcdsaSha1 = 16384
}
