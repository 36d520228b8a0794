/*
 * Runs the SSH transport layer for one socket, acting as client or server. Connect sends the local
 * identification line and starts an asynchronous receive loop: BeginReceive fills the receive
 * buffer, OnEndReceive or a thread-pool work item calls ProcessReceived, and that reads the peer's
 * identification, then one decrypted packet at a time. ProcessPacket sends each packet by message
 * number to the transport handlers, the key-exchange manager, the authentication handler or the
 * channel host, and the connection moves from key exchange to authentication to channel traffic.
 * SendPacket encrypts outgoing packets under a shared lock. A 20-second timer enforces timeouts,
 * keep-alive and re-keying, and every error path ends in CloseConnection.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Rebex;
using Rebex.Net.Protocols.Ssh.Packets;

/// <summary>
/// SSH transport layer of a single connection.
/// </summary>
internal abstract class SshTransport : ISshConnection, IDisposable {

	/// <summary>
	/// Period of the housekeeping timer in milliseconds; OnTimer checks every limit only at this
	/// interval, so each timeout can fire up to 20 seconds late.
	/// </summary>
	private const int TimerPeriod = 20000;
	/// <summary>
	/// Seconds the peer has to send its identification line after Connect before OnTimer
	/// disconnects.
	/// </summary>
	private const int VersionTimeout = 30;
	/// <summary>
	/// Seconds a key exchange may go without any packet activity before OnTimer disconnects.
	/// </summary>
	private const int KeyExchangeTimeout = 120;

	/// <summary>
	/// Guards state changes and every encrypted send, so two packets never interleave in
	/// _sendBuffer or on the socket. Monitor locks are re-entrant, so callers that already hold it
	/// can call SendPacket.
	/// </summary>
	private readonly object _syncRoot;
	private readonly SocketChannel _channel;
	private readonly Type _logSourceType;
	private readonly int _logSourceId;
	private readonly RequestKind _requestKind;
	private readonly Timer _timer;
	private readonly int _connectionId;
	private readonly DateTime _connectedAt;
	private readonly EndPoint _localEndPoint;
	private readonly EndPoint _remoteEndPoint;
	/// <summary>
	/// Set only while ProcessPacket runs a handler. SendPacket compares it with the current thread
	/// to tell sends made from the receive path from sends made by other threads.
	/// </summary>
	private Thread _processingThread;
	/// <summary>
	/// Length of the packet whose first block has been decrypted but whose remaining bytes have not
	/// all arrived. It survives across receive rounds so the first block is not decrypted twice;
	/// zero means no packet is in progress.
	/// </summary>
	private int _pendingPacketLength;
	/// <summary>
	/// Holds received bytes; Position2 marks the start of the data not yet consumed.
	/// </summary>
	private readonly BinaryBuffer _receiveBuffer;
	private PacketDecryptor _decryptor;
	private IKeyAgreement _inboundCompression;
	/// <summary>
	/// Reused empty IGNORE packet that SendPacket puts in front of channel data when a block cipher
	/// is active.
	/// </summary>
	private readonly IgnorePacket _ignorePacket;
	private readonly BinaryBuffer _sendBuffer;
	private PacketEncryptor _encryptor;
	private IKeyAgreement _outboundCompression;
	/// <summary>
	/// Protocol phase that decides which packets may be sent or handled; _status is the coarser
	/// value reported through ISshConnection.
	/// </summary>
	private TransportState _state;
	private SshConnectionStatus _status;
	private string _serverVersion;
	private string _clientVersion;
	private byte[] _remoteIdentification;
	private byte[] _localIdentification;
	/// <summary>
	/// Set from the first completed key exchange and kept through every later re-key.
	/// </summary>
	private byte[] _sessionId;
	private KexInitPacket _localKexInit;
	/// <summary>
	/// Non-null from the moment a peer KEXINIT arrives until NEWKEYS finishes that exchange; a
	/// second KEXINIT in between is rejected.
	/// </summary>
	private KexInitPacket _remoteKexInit;
	private KeyExchangeManager _keyExchange;
	private PacketHandler _packetHandler;
	private ChannelHost _channelHost;
	/// <summary>
	/// Environment.TickCount snapshots. The int subtraction in OnTimer wraps the same way TickCount
	/// does, so the elapsed values stay correct across its rollover.
	/// </summary>
	private int _lastKeyExchangeTicks;
	private int _lastActivityTicks;
	private int _lastDataTicks;
	/// <summary>
	/// Counts bytes sent and, once Established, bytes received since the last KEXINIT or NEWKEYS.
	/// OnTimer compares it with RekeyByteLimit.
	/// </summary>
	private long _bytesSinceKeyExchange;
	private ILogWriter _logger;
	private bool _useDataTimeForKeepAlive;
	private int _keepAliveInterval;
	private int _keepAliveFailureCount;
	private int _reconnectMinInterval;
	private int _rekeyIntervalSeconds;
	private long _rekeyByteLimit;
	private bool _autoStartKeyExchange;
	private object _tag;
	private bool _serverSide;

	internal abstract KeyExchangeManager CreateKeyExchange();

	internal abstract KeyExchangeBase CreateServerIdentity(string algorithm, string parameter);

	internal abstract PacketHandler CreateAuthenticator();


	/// <summary>
	/// Raised by OnNewKeys when a key exchange completes and no channel host exists yet.
	/// </summary>
	public event EventHandler Authenticated;

	public event EventHandler Disconnected;

	public event EventHandler<ValueEventArgs<Exception>> Error;

	/// <summary>
	/// Returns a display name of a packet type, used for logging.
	/// </summary>
	/// <param name="id">The type of the packet.</param>
	private static string GetPacketTypeString(SshPacketType id) {
		// Unknown types fall through to the end and get their numeric value appended to a generic
		// label.
		switch (id) {
			case SshPacketType.SSH_MSG_DISCONNECT:
				return StringLookup.GetString(10980);
			case SshPacketType.SSH_MSG_IGNORE:
				return StringLookup.GetString(10897);
			case SshPacketType.SSH_MSG_UNIMPLEMENTED:
				return StringLookup.GetString(10882);
			case SshPacketType.SSH_MSG_DEBUG:
				return StringLookup.GetString(10924);
			case SshPacketType.SSH_MSG_SERVICE_REQUEST:
				return StringLookup.GetString(11102);
			case SshPacketType.SSH_MSG_SERVICE_ACCEPT:
				return StringLookup.GetString(11078);
			case SshPacketType.SSH_MSG_KEXINIT:
				return StringLookup.GetString(11038);
			case SshPacketType.SSH_MSG_NEWKEYS:
				return StringLookup.GetString(11022);
			case SshPacketType.SSH_MSG_KEXDH_INIT:
				return StringLookup.GetString(120287);
			case SshPacketType.SSH_MSG_KEXDH_REPLY:
				return StringLookup.GetString(120268);

			case SshPacketType.SSH_MSG_USERAUTH_REQUEST:
				return StringLookup.GetString(11250);
			case SshPacketType.SSH_MSG_USERAUTH_FAILURE:
				return StringLookup.GetString(11161);
			case SshPacketType.SSH_MSG_USERAUTH_SUCCESS:
				return StringLookup.GetString(11136);
			case SshPacketType.SSH_MSG_USERAUTH_BANNER:
				return StringLookup.GetString(11175);
			case SshPacketType.SSH_MSG_USERAUTH_INFO_RESPONSE:
				return StringLookup.GetString(120312);

			case SshPacketType.SSH_MSG_GLOBAL_REQUEST:
				return StringLookup.GetString(13516);
			case SshPacketType.SSH_MSG_REQUEST_SUCCESS:
				return StringLookup.GetString(13557);
			case SshPacketType.SSH_MSG_REQUEST_FAILURE:
				return StringLookup.GetString(13469);

			case SshPacketType.SSH_MSG_CHANNEL_OPEN:
				return StringLookup.GetString(13445);
			case SshPacketType.SSH_MSG_CHANNEL_OPEN_CONFIRMATION:
				return StringLookup.GetString(13488);
			case SshPacketType.SSH_MSG_CHANNEL_OPEN_FAILURE:
				return StringLookup.GetString(13646);
			case SshPacketType.SSH_MSG_CHANNEL_WINDOW_ADJUST:
				return StringLookup.GetString(13681);
			case SshPacketType.SSH_MSG_CHANNEL_DATA:
				return StringLookup.GetString(13587);
			case SshPacketType.SSH_MSG_CHANNEL_EXTENDED_DATA:
				return StringLookup.GetString(13630);
			case SshPacketType.SSH_MSG_CHANNEL_EOF:
				return StringLookup.GetString(13600);
			case SshPacketType.SSH_MSG_CHANNEL_CLOSE:
				return StringLookup.GetString(13772);
			case SshPacketType.SSH_MSG_CHANNEL_REQUEST:
				return StringLookup.GetString(13814);
			case SshPacketType.SSH_MSG_CHANNEL_SUCCESS:
				return StringLookup.GetString(13726);
			case SshPacketType.SSH_MSG_CHANNEL_FAILURE:
				return StringLookup.GetString(13702);
		}
		return StringLookup.GetString(120217) + (int)id;
	}

	internal SocketChannel Channel {
		get { return _channel; }
	}

	public int ConnectionId {
		get { return _connectionId; }
	}

	public object Tag {
		get { return _tag; }
		set { _tag = value; }
	}

	public string ServerVersion {
		get { return _serverVersion; }
	}

	public byte[] SessionId {
		get { return _sessionId; }
	}

	EndPoint ISshConnection.RemoteEndPoint {
		get { return _remoteEndPoint; }
	}

	ISshStreamEx[] ISshConnection.GetChannels() {
		// Before authentication has produced a channel host, an empty array is returned, never
		// null.
		if (_channelHost == null) {
			return new ISshStreamEx[0];
		}
		return _channelHost.GetChannels();
	}

	object ISshConnection.ChannelToken {
		get {
			// Null while no channel host exists or when the host is not a ChannelPacketHandler.
			ChannelPacketHandler handler = _channelHost as ChannelPacketHandler;
			if (handler == null) {
				return null;
			}
			return handler.CreateChannelToken();
		}
	}

	SshConnectionStatus ISshConnection.Status {
		get { return _status; }
	}

	DateTime ISshConnection.ConnectedAt {
		get { return _connectedAt; }
	}

	public ILogWriter LogWriter {
		get { return _logger; }
		set { _logger = value; }
	}

	public int KeepAliveInterval {
		get { return _keepAliveInterval; }
		set { _keepAliveInterval = value; }
	}

	public bool UseDataTimeForKeepAlive {
		get { return _useDataTimeForKeepAlive; }
		set { _useDataTimeForKeepAlive = value; }
	}

	public int KeepAliveFailureCount {
		get { return _keepAliveFailureCount; }
		set { _keepAliveFailureCount = value; }
	}

	public int ReconnectMinInterval {
		get { return _reconnectMinInterval; }
		set { _reconnectMinInterval = value; }
	}

	public int RekeyIntervalSeconds {
		get { return _rekeyIntervalSeconds; }
		set { _rekeyIntervalSeconds = value; }
	}

	public long RekeyByteLimit {
		get { return _rekeyByteLimit; }
		set { _rekeyByteLimit = value; }
	}

	public bool AutoStartKeyExchange {
		get { return _autoStartKeyExchange; }
		set { _autoStartKeyExchange = value; }
	}

	public string ClientVersion {
		get { return _clientVersion; }
		set { _clientVersion = value; }
	}

	public bool ServerSide {
		get { return _serverSide; }
		set { _serverSide = value; }
	}

	public void Log(LogLevel level, string message) {
		if (_logger == null) {
			return;
		}
		// Messages below the writer's level are dropped before any formatting is done.
		if (level < _logger.Level) {
			return;
		}
		// Each line is tagged with the connection id so several connections can share one writer.
		_logger.Write(level, _logSourceType, _logSourceId, StringLookup.GetString(28296), StringUtilities.Format(StringLookup.GetString(114803), _connectionId, message));
	}

	public void LogFormat(LogLevel level, string format, params object[] args) {
		if (_logger == null) {
			return;
		}
		// Checks the level before formatting so filtered messages cost no string building.
		if (level < _logger.Level) {
			return;
		}
		Log(level, StringUtilities.FormatOptional(format, args));
	}

	internal SshTransport(Socket socket, Type logSourceType, int logSourceId, int connectionId, RequestKind kind) {
		if (socket == null) {
			// A null socket is refused, and only Server and Client kinds are accepted.
			throw new ArgumentNullException(StringLookup.GetString(26998));
		}
		if (kind != RequestKind.Server && kind != RequestKind.Client) {
			throw new ArgumentOutOfRangeException(StringLookup.GetString(120202));
		}
		_syncRoot = new object();
		_connectedAt = DateTime.Now.ToUniversalTime();
		_lastActivityTicks = _lastDataTicks = Environment.TickCount;
		_channel = new SocketChannel(socket);
		_logSourceType = logSourceType;
		_logSourceId = logSourceId;
		_requestKind = kind;
		_localEndPoint = _channel.LocalEndPoint;
		_remoteEndPoint = _channel.RemoteEndPoint;
		_connectionId = connectionId;
		_receiveBuffer = new BinaryBuffer();
		_decryptor = new PacketDecryptor();
		_sendBuffer = new BinaryBuffer();
		_encryptor = new PacketEncryptor();
		_ignorePacket = new IgnorePacket((byte[])null);
		// The timer is created stopped, with an infinite due time; Connect starts it.
		_timer = new Timer(new TimerCallback(OnTimer), null, Timeout.Infinite, TimerPeriod);
		_status = SshConnectionStatus.Connecting;
	}

	internal void PushOutboundTransform(HashComputer2 hash, ICryptoTransform transform, IKeyAgreement compression) {
		// The new encryptor wraps the current one rather than replacing it, and the compression
		// setting is simply replaced.
		_encryptor = new PacketEncryptor(_encryptor, hash, transform);
		_outboundCompression = compression;
	}

	internal void PushInboundTransform(HashComputer2 hash, ICryptoTransform transform, IKeyAgreement compression) {
		// Same chaining as the outbound side, applied to the decryptor used by ProcessReceived.
		_decryptor = new PacketDecryptor(_decryptor, hash, transform);
		_inboundCompression = compression;
	}

	internal void SendPacket(ChannelPacket packet) {
		try {
			SshPacketType type = packet.PacketType;
			lock (_syncRoot) {
				// Gate by state. After identification exchange only message numbers below 50
				// (transport and key exchange) may go out. Once established everything may. While
				// disconnecting only DISCONNECT may. After close, packets are logged and dropped
				// without error. Initial and VersionSent throw.
				switch (_state) {
					case TransportState.VersionReceived:
						if ((int)type >= 50) {
							throw new ProtocolException(false, SshDisconnectReason.ByApplication, StringLookup.GetString(120197));
						}
						break;
					case TransportState.Established:
						break;
					case TransportState.Disconnecting:
						if (type == SshPacketType.SSH_MSG_DISCONNECT) {
							break;
						}
						LogFormat(LogLevel.Info, StringLookup.GetString(120391), GetPacketTypeString(type));
						return;
					case TransportState.Closed:
						LogFormat(LogLevel.Info, StringLookup.GetString(120391), GetPacketTypeString(type));
						return;
					default:
						throw new ProtocolException(false, SshDisconnectReason.ByApplication, StringLookup.GetString(120425));
				}

				int now = Environment.TickCount;
				_sendBuffer.Clear();

				int ignoreLength;
				LogLevel level;
				switch (type) {
					case SshPacketType.SSH_MSG_CHANNEL_DATA:
					case SshPacketType.SSH_MSG_CHANNEL_EXTENDED_DATA:
						_lastDataTicks = now;
						// For channel data under a block cipher, an IGNORE packet is encrypted
						// into the same buffer just ahead of the data, and both go out in one
						// Send. Stream ciphers skip this, leaving ignoreLength at 0.
						if (!_encryptor.IsStream) {
							ignoreLength = _encryptor.EncryptPacket(_ignorePacket, _sendBuffer, _outboundCompression);
						} else {
							ignoreLength = 0;
						}
						level = LogLevel.Verbose;
						break;
					default:
						level = LogLevel.Verbose;
						ignoreLength = 0;
						break;
				}

				int length = _encryptor.EncryptPacket(packet, _sendBuffer, _outboundCompression);
				// One send covers both packets. For example, a 48-byte IGNORE followed by a
				// 96-byte data packet sends 144 bytes, and 144 is added to the re-key counter.
				_channel.Send(_sendBuffer.GetBuffer(), 0, ignoreLength + length);
				_bytesSinceKeyExchange += ignoreLength + length;
				_lastActivityTicks = now;

				if (ignoreLength > 0) {
					LogFormat(level, StringLookup.GetString(120375), GetPacketTypeString(SshPacketType.SSH_MSG_IGNORE), ignoreLength);
				}
				LogFormat(level, StringLookup.GetString(120375), GetPacketTypeString(type), length);

				if (type == SshPacketType.SSH_MSG_DISCONNECT) {
					// After DISCONNECT the send direction is shut down so nothing further can
					// follow it.
					_channel.Shutdown(SocketShutdown.Send);
				}
			}
		} catch (ProtocolException ex) {
			// On the processing thread the error is not logged here, because it travels up to
			// HandleException, which logs it once.
			if (_processingThread != Thread.CurrentThread) {
				LogFormat(LogLevel.Error, StringLookup.GetString(120538), ex);
			}
			throw new ProtocolException(ex);
		} catch (SocketException ex) {
			if (_processingThread != Thread.CurrentThread) {
				// Off the processing thread, an aborted connection (10053) is only informational.
				// Packets that expect no reply are then dropped silently; those that do expect one
				// get a ConnectionLost error.
				if (NetworkHelper.ErrorCode(ex) == 10053) {
					Log(LogLevel.Info, ex.Message);
				} else {
					LogFormat(LogLevel.Error, StringLookup.GetString(120570), ex);
				}
				if (!packet.WantsReply) {
					return;
				}
				throw new ProtocolException(false, SshDisconnectReason.ConnectionLost, StringLookup.GetString(120469));
			}
			throw;
		} catch (Exception ex) {
			if (_processingThread != Thread.CurrentThread) {
				// A disposed channel is ignored for fire-and-forget packets sent from other
				// threads.
				if (!packet.WantsReply && ex is ObjectDisposedException) {
					return;
				}
				LogFormat(LogLevel.Error, StringLookup.GetString(120538), ex);
			}
			throw new ProtocolException(false, SshDisconnectReason.ByApplication, StringLookup.GetString(10712), ex);
		}
	}

	private void SendIdentification() {
		// With no ClientVersion set, the identification is built from a fixed prefix plus the
		// assembly version of the concrete type.
		string version = _clientVersion;
		if (version == null) {
			Version assemblyVersion = CoreUtilities.GetTypeAssemblyVersion(GetType());
			version = StringLookup.GetString(120500) + assemblyVersion;
		}
		LogFormat(LogLevel.Info, StringLookup.GetString(120482), version);
		// The identification is stored without the line terminator appended below; the key
		// exchange later receives it in this form.
		_localIdentification = Encoding.UTF8.GetBytes(version);
		byte[] data = Encoding.UTF8.GetBytes(version + StringLookup.GetString(28511));
		_channel.Send(data, 0, data.Length);
		if (_autoStartKeyExchange) {
			StartKeyExchange();
		}
	}

	/// <summary>
	/// Initiates reading until at least the needed number of bytes is available.
	/// </summary>
	/// <param name="needed">The needed length.</param>
	private void BeginReceive(int needed) {
		// The callback closes over position, length and needed, so OnEndReceive knows where the
		// read started and how much is required.
		int length = _receiveBuffer.Length;
		int position = _receiveBuffer.Position2;

		// Enough data is already buffered, so processing is queued on the thread pool. Each
		// buffered packet thus starts a fresh call instead of nesting deeper in the current call
		// chain.
		if (length - position >= needed) {
			ThreadPoolQueue.QueueWorkItem(new WaitCallback(ProcessBufferedData));
			return;
		}

		// Compaction: a fully consumed buffer is cleared. If more than 36000 bytes lie consumed in
		// front of unread data, they are trimmed off. For example, position 40000 and length 40100
		// leave 100 bytes at position 0.
		if (position > 0) {
			if (length == position) {
				_receiveBuffer.Clear();
				length = 0;
				position = 0;
			} else if (position > 36000) {
				_receiveBuffer.TrimStart(position);
				length = _receiveBuffer.Length;
				position = 0;
			}
		}

		// Capacity is counted from the read position, not the length, so the whole needed span
		// fits after the unread data.
		_receiveBuffer.EnsureCapacity(position + needed);
		byte[] buffer = _receiveBuffer.GetBuffer();
		// Reads into whatever free space follows the existing data, which may be more than needed;
		// the surplus stays buffered for later packets.
		_channel.BeginReceive(buffer, length, buffer.Length - length, (errorCode, count) => OnEndReceive(position, length, needed, count, errorCode));
	}

	/// <summary>
	/// Callback called when reading one or more bytes finishes.
	/// </summary>
	private void OnEndReceive(int index, int length, int needed, int count, SocketException errorCode) {
		try {
			// The listed socket errors mean the connection ended and are closed quietly with a
			// null error; any other code is thrown and reaches HandleException.
			if (errorCode != null) {
				string message;
				switch (NetworkHelper.ErrorCode(errorCode)) {
					//WSA_OPERATION_ABORTED
					case 995:
					//WSAECONNABORTED
					case 10053:
						message = StringLookup.GetString(120602);
						break;

					//WSAEINTR
					case 10004:
						message = StringLookup.GetString(120620);
						break;

					//WSAECONNRESET
					case 10054:
						message = StringLookup.GetString(120582);
						break;

					//WSAESHUTDOWN
					case 10058:
						message = StringLookup.GetString(120693);
						break;

					//WSAETIMEDOUT
					case 10060:
						message = StringLookup.GetString(120651);
						break;

					default:
						throw errorCode;
				}
				Log(LogLevel.Info, message);
				CloseConnection(null);
				return;
			}

			// A zero-byte read means the peer closed its side.
			if (count == 0) {
				Log(LogLevel.Info, StringLookup.GetString(120789));
				CloseConnection(null);
				return;
			}

			// Inbound bytes count toward the re-key limit only after the first key exchange.
			if (_state == TransportState.Established) {
				_bytesSinceKeyExchange += count;
			}

			length += count;
			_receiveBuffer.Length = length;

			// A partial read: the buffer keeps what arrived and another read is started for the
			// same requirement.
			if (length - index < needed) {
				BeginReceive(needed);
				return;
			}

			ProcessReceived();
		} catch (Exception e) {
			HandleException(e);
		}
	}

	private void ProcessBufferedData(object obj) {
		try {
			ProcessReceived();
		} catch (Exception e) {
			HandleException(e);
		}
	}

	private void HandleException(Exception error) {
		try {
			ProtocolException protocolError = error as ProtocolException;
			// Non-protocol errors are logged as errors, retryable protocol errors only as info. A
			// failure while logging is swallowed so the connection still gets closed.
			if (protocolError == null) {
				LogFormat(LogLevel.Error, StringLookup.GetString(120815), error);
			} else if (protocolError.IsRetryable) {
				Log(LogLevel.Info, error.Message);
			} else {
				LogFormat(LogLevel.Error, StringLookup.GetString(120716), error.Message, error);
			}
		} catch {
		}
		CloseConnection(error);
	}

	/// <summary>
	/// Reads the identification line of the other side.
	/// </summary>
	private void ReadIdentification() {
		int crlf = 0;
		bool found = false;

		// Scans from the start of the buffer for a line feed (byte 10); lines may end in LF alone
		// or CR LF.
		while (crlf < _receiveBuffer.Length) {
			if (_receiveBuffer[crlf] == 10) {
				found = true;
				break;
			}
			crlf++;
		}

		if (found == false) {
			// No complete line yet, so it asks for at least one more byte than is held now.
			this.BeginReceive(_receiveBuffer.Length + 1);
			return;
		}

		string remoteIdent = null;
		byte[] identData = null;
		found = false;
		// Lines of three characters or fewer cannot be an identification and are discarded.
		if (crlf > 3) {
			int remoteIdentLen = crlf;
			if (_receiveBuffer[remoteIdentLen - 1] == 13) {
				remoteIdentLen--;
			}
			// ReadBytes consumes the line without its CR.
			identData = _receiveBuffer.ReadBytes(remoteIdentLen);
			remoteIdent = TextEncodings.GetDisplayString(Encoding.UTF8, identData, 0, remoteIdentLen);

			if (remoteIdent.StartsWith(StringLookup.GetString(13085))) {
				// Skips whatever ReadBytes left before the next line. For example, crlf = 20 with
				// a CR gives remoteIdentLen = 19, so 2 bytes (CR and LF) are skipped.
				_receiveBuffer.Advance(crlf + 1 - remoteIdentLen);
				found = true;
			}
		}

		if (found == false) {
			// A line without the expected prefix is dropped and reading continues, so any number
			// of other lines may come before the identification.
			_receiveBuffer.TrimStart(crlf + 1);
			this.BeginReceive(_receiveBuffer.Length + 1);
			return;
		}

		_remoteIdentification = identData;
		LogFormat(LogLevel.Info, StringLookup.GetString(120765), remoteIdent);

		// The state changes before the version is checked, so a rejection below is reported
		// through a DISCONNECT packet.
		_state = TransportState.VersionReceived;

		if (remoteIdent.StartsWith(StringLookup.GetString(13080)) == false &&
			remoteIdent.StartsWith(StringLookup.GetString(120741)) == false) {
			throw new ProtocolException(true, SshDisconnectReason.ProtocolVersionNotSupported, StringLookup.GetString(13071));
		}

		// The version is taken from just past the first dash found at or after index 4. For
		// example, a 12-character line whose dash sits at index 7 gives idx 8 and a 4-character
		// ServerVersion. A line with no such dash gives idx 0 and is rejected.
		int idx = remoteIdent.IndexOf('-', 4) + 1;
		if (idx < 4 || idx >= remoteIdent.Length) {
			throw new ProtocolException(true, SshDisconnectReason.ProtocolError, StringLookup.GetString(118878));
		}

		_serverVersion = remoteIdent.Substring(idx);
		if (_serverVersion.Length == 0) {
			throw new ProtocolException(true, SshDisconnectReason.ProtocolError, StringLookup.GetString(118878));
		}

		// Sends our KEXINIT unless one is already out, then waits for the first encrypted-format
		// block.
		StartKeyExchange();

		this.BeginReceive(_decryptor.BlockSize);
	}

	public void Connect() {
		lock (_syncRoot) {
			// The state is only checked under the lock; it is changed after the lock is released.
			if (_state != TransportState.Initial) {
				throw new InvalidOperationException(StringLookup.GetString(118853));
			}
		}
		try {
			SendIdentification();
			_state = TransportState.VersionSent;
			// The timer starts only after the identification has been sent, so the version timeout
			// measures the wait for the peer.
			_timer.Change(TimerPeriod, TimerPeriod);
			BeginReceive(1);
		} catch (Exception e) {
			// On any failure the socket and timer are released here. Socket errors pass through
			// unchanged; other errors are wrapped.
			_status = SshConnectionStatus.Closed;
			_state = TransportState.Closed;
			_channel.Close();
			_timer.Dispose();
			if (e is SocketException) {
				throw;
			}
			throw new ProtocolException(false, SshDisconnectReason.ByApplication, StringLookup.GetString(118883), e);
		}
	}

	private void ProcessReceived() {
		switch (_state) {
			case TransportState.VersionSent:
				ReadIdentification();
				return;
			case TransportState.Closed:
				Log(LogLevel.Info, StringLookup.GetString(10996));
				return;
			default:
				// Decrypts only the first block to learn the packet length; the result is
				// remembered until the rest arrives.
				if (_pendingPacketLength == 0) {
					_pendingPacketLength = _decryptor.DecryptPacket(_receiveBuffer);
					// Lengths above 131072 bytes, or below one cipher block, are rejected before
					// any further read. With an 8-byte block, for example, a length of 4 fails.
					if (_pendingPacketLength > 131072) {
						throw new ProtocolException(true, SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(118787), _pendingPacketLength));
					}
					if (_pendingPacketLength < _decryptor.BlockSize) {
						throw new ProtocolException(true, SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(118819), _pendingPacketLength));
					}
				}

				if (_pendingPacketLength > _receiveBuffer.Length - _receiveBuffer.Position2) {
					BeginReceive(_pendingPacketLength);
					return;
				}

				// The MAC is verified only after the whole packet is buffered, and the result is
				// the payload length.
				int payloadLength = _decryptor.VerifyMac(_receiveBuffer, _pendingPacketLength);
				bool keepReceiving = ProcessPacket(_pendingPacketLength, payloadLength);
				_pendingPacketLength = 0;

				if (!keepReceiving) {
					Log(LogLevel.Info, StringLookup.GetString(118978));
					CloseConnection(null);
					return;
				}

				// Waits for the next packet's first block; data already buffered is queued at once
				// by BeginReceive.
				BeginReceive(_decryptor.BlockSize);
				return;
		}
	}

	/// <summary>
	/// Processes one received and verified packet.
	/// </summary>
	/// <param name="totalBytes">The length of the whole packet.</param>
	/// <param name="payloadLength">The length of the packet content.</param>
	/// <returns>
	/// True if receiving should continue, False if the connection is to be closed.
	/// </returns>
	private bool ProcessPacket(int totalBytes, int payloadLength) {
		int now = Environment.TickCount;
		_lastActivityTicks = now;

		int lastLength = _receiveBuffer.Length;
		// The start of the next packet is saved before the buffer is narrowed to this payload.
		int nextPosition = _receiveBuffer.Position2 + totalBytes;

		// Skips the 4-byte packet length and the 1-byte padding length of the SSH binary packet
		// format.
		_receiveBuffer.Advance(5);
		// Temporarily sets Length to the payload end, hiding padding and MAC from the handlers;
		// the finally block restores it.
		_receiveBuffer.Length = _receiveBuffer.Position2 + payloadLength;

		BinaryBuffer payload;
		if (_inboundCompression != null) {
			try {
				// With compression active the handlers read a separate decompressed buffer, and a
				// failure becomes a CompressionError disconnect.
				payload = _inboundCompression.Decompress(_receiveBuffer);
			} catch (Exception ex) {
				throw new ProtocolException(true, SshDisconnectReason.CompressionError, StringLookup.GetString(119014), ex);
			}
		} else {
			payload = _receiveBuffer;
		}

		int start = payload.Position2;
		SshPacketType type = (SshPacketType)payload.ReadByte();

		LogLevel level;
		switch (type) {
			case SshPacketType.SSH_MSG_DISCONNECT:
				_status = SshConnectionStatus.Disconnecting;
				_state = TransportState.Disconnecting;
				level = LogLevel.Verbose;
				break;
			case SshPacketType.SSH_MSG_CHANNEL_DATA:
			case SshPacketType.SSH_MSG_CHANNEL_EXTENDED_DATA:
				_lastDataTicks = now;
				level = LogLevel.Verbose;
				break;
			default:
				level = LogLevel.Verbose;
				break;
		}

		LogFormat(level, StringLookup.GetString(13960), GetPacketTypeString(type), totalBytes);

		ILogWriter logger = _logger;
		// Payload hex dumps are written only below Debug level, and the two user-authentication
		// messages that can carry credentials are left out.
		if (logger != null && logger.Level < LogLevel.Debug &&
			type != SshPacketType.SSH_MSG_USERAUTH_REQUEST && type != SshPacketType.SSH_MSG_USERAUTH_INFO_RESPONSE) {
			logger.Write(LogLevel.Verbose, _logSourceType, _logSourceId, StringLookup.GetString(28296), StringLookup.GetString(118975), payload.GetBuffer(), start, payload.Length - start);
		}

		// Message numbers are grouped by tens: 1–29 transport, 30–49 key-exchange method messages,
		// 50–79 user authentication, 80 and up connection protocol. For example, 94 gives group 9
		// and goes to the channel host.
		int group = (int)type / 10;
		_processingThread = Thread.CurrentThread;

		bool result;
		try {
			switch (group) {
				case 0:
				case 1:
				case 2:
					result = HandleTransportPacket(type, payload);
					break;
				case 3:
				case 4:
					if (_keyExchange == null) {
						throw new ProtocolException(true, SshDisconnectReason.ProtocolError, StringLookup.GetString(118953));
					}
					_keyExchange.HandleMessage(type, payload);
					result = true;
					break;
				case 5:
				case 6:
				case 7:
					if (_packetHandler == null) {
						throw new ProtocolException(true, SshDisconnectReason.ProtocolError, StringLookup.GetString(119117));
					}
					// Authentication packets are refused while a key exchange is in progress.
					if (_keyExchange != null) {
						throw new ProtocolException(true, SshDisconnectReason.ProtocolError, StringLookup.GetString(119150));
					}
					// A false return from the authentication handler means authentication
					// finished, and the connection switches to the channel host.
					if (!_packetHandler.HandlePacket(type, payload)) {
						OnAuthenticated();
					}
					result = true;
					break;
				default:
					if (_channelHost == null) {
						throw new ProtocolException(true, SshDisconnectReason.ProtocolError, StringLookup.GetString(119075));
					}
					_channelHost.HandlePacket(type, payload);
					result = true;
					break;
			}
		} catch (Exception e) {
			// Non-protocol errors are wrapped with the packet type. Transient protocol errors are
			// rethrown as they are, and others get the packet type prefixed to their message while
			// keeping their disconnect reason.
			string message = StringUtilities.Format(StringLookup.GetString(119243), GetPacketTypeString(type));
			ProtocolException protocolError = e as ProtocolException;
			if (protocolError == null) {
				throw new ProtocolException(false, SshDisconnectReason.ProtocolError, message, e);
			}
			if (protocolError.IsTransient) {
				throw new ProtocolException(protocolError);
			}
			throw new ProtocolException(false, protocolError.ErrorKind, message + StringLookup.GetString(28892) + protocolError.Message, protocolError);
		} finally {
			_processingThread = null;
			// Always restores the full buffer and moves past this packet, including its padding
			// and MAC, even when a handler throws.
			_receiveBuffer.Length = lastLength;
			_receiveBuffer.Position2 = nextPosition;
		}

		return result;
	}

	private bool HandleTransportPacket(SshPacketType type, BinaryBuffer payload) {
		switch (type) {
			case SshPacketType.SSH_MSG_DISCONNECT:
				_status = SshConnectionStatus.Disconnecting;
				_state = TransportState.Disconnecting;
				// The peer's DISCONNECT is parsed, a DISCONNECT is sent back and the socket is
				// closed. Returning false then makes ProcessReceived stop receiving.
				new DisconnectPacket(payload);
				try {
					Disconnect(StringLookup.GetString(119272), SshDisconnectReason.ByApplication);
				} catch (SocketException) {
				}
				return false;

			case SshPacketType.SSH_MSG_IGNORE:
				break;

			case SshPacketType.SSH_MSG_UNIMPLEMENTED:
				new UnimplementedPacket(payload);
				throw new ProtocolException(false, SshDisconnectReason.ByApplication, StringLookup.GetString(119231));

			case SshPacketType.SSH_MSG_DEBUG:
				new DebugPacket(payload);
				break;

			case SshPacketType.SSH_MSG_SERVICE_REQUEST:
				// A service request is accepted only on the server side, only after keys are
				// established and only once. Any service name other than the expected one is
				// refused.
				if (_requestKind != RequestKind.Server) {
					throw new ProtocolException(true, SshDisconnectReason.ProtocolError, StringLookup.GetString(119388));
				}
				if (_state != TransportState.Established) {
					throw new ProtocolException(true, SshDisconnectReason.ByApplication, StringLookup.GetString(119404));
				}
				if (_packetHandler != null) {
					throw new ProtocolException(true, SshDisconnectReason.ProtocolError, StringLookup.GetString(15685));
				}
				ServiceRequestPacket request = new ServiceRequestPacket(payload);
				if (request.ServiceName != StringLookup.GetString(15781)) {
					throw new ProtocolException(true, SshDisconnectReason.ServiceNotAvailable, StringLookup.GetString(119350));
				}
				Log(LogLevel.Debug, StringLookup.GetString(119509));
				_packetHandler = CreateAuthenticator();
				_packetHandler.OnReset();
				ServiceAcceptPacket accept = new ServiceAcceptPacket(request.ServiceName);
				SendPacket(accept);
				break;

			case SshPacketType.SSH_MSG_SERVICE_ACCEPT:
				if (_packetHandler == null) {
					throw new ProtocolException(true, SshDisconnectReason.ProtocolError, StringLookup.GetString(119117));
				}
				_packetHandler.HandlePacket(type, payload);
				break;

			case SshPacketType.SSH_MSG_KEXINIT:
				if (_remoteKexInit != null) {
					throw new ProtocolException(true, SshDisconnectReason.ProtocolError, StringLookup.GetString(119546));
				}
				// Parsing the peer's KEXINIT starts our side of the exchange if it has not already
				// begun.
				_remoteKexInit = new KexInitPacket(payload);
				OnKexInitReceived();
				break;

			case SshPacketType.SSH_MSG_NEWKEYS:
				if (_keyExchange == null) {
					throw new ProtocolException(true, SshDisconnectReason.ProtocolError, StringLookup.GetString(118953));
				}
				_keyExchange.HandleMessage(type, payload);
				OnNewKeys();
				break;

			default:
				// Unknown transport messages get an UNIMPLEMENTED reply naming SequenceNumber - 1;
				// for example, 41 when the counter reads 42. The unsigned arithmetic wraps at zero
				// as SSH sequence numbers do.
				SendPacket(new UnimplementedPacket(_decryptor.SequenceNumber - 1u));
				break;
		}
		return true;
	}

	public void StartKeyExchange() {
		lock (_syncRoot) {
			// Does nothing while an exchange is running, so the timer, the peer's KEXINIT and
			// manual calls never start a second one.
			if (_keyExchange != null) {
				return;
			}
			Log(LogLevel.Debug, StringLookup.GetString(119445));
			_status = SshConnectionStatus.Negotiating;
			KeyExchangeManager exchange = CreateKeyExchange();
			_localKexInit = exchange.GetAlgorithmLists();
			// The KEXINIT is sent before _keyExchange is set, so if SendPacket throws, no
			// half-started exchange is left behind.
			SendPacket(_localKexInit);
			_bytesSinceKeyExchange = 0L;
			_keyExchange = exchange;
		}
	}

	private void OnKexInitReceived() {
		StartKeyExchange();
		// Both identification lines and both KEXINIT packets are handed to the manager, which
		// needs all four for the key exchange.
		_keyExchange.StartExchange(_localIdentification, _remoteIdentification, _localKexInit, _remoteKexInit);
	}

	private void OnNewKeys() {
		lock (_syncRoot) {
			// The session id comes from the first exchange only; re-keys keep it.
			if (_sessionId == null) {
				_sessionId = _keyExchange.SessionIdentifier;
			}
			// Clearing these lets a later KEXINIT from either side start a new re-key.
			_keyExchange = null;
			_remoteKexInit = null;
			_localKexInit = null;
			_state = TransportState.Established;
			_lastKeyExchangeTicks = Environment.TickCount;
			_bytesSinceKeyExchange = 0L;
		}

		Log(LogLevel.Debug, StringLookup.GetString(119458));

		// A completed re-key after authentication only restores the Connected status.
		if (_channelHost != null) {
			_status = SshConnectionStatus.Connected;
			return;
		}

		_status = SshConnectionStatus.Authenticating;
		try {
			EventHandler handler = Authenticated;
			if (handler != null) {
				handler(this, EventArgs.Empty);
			}
		} catch (Exception e) {
			LogFormat(LogLevel.Error, StringLookup.GetString(119627), e);
		}

		// Only the client creates its authenticator here; the server waits for the SERVICE_REQUEST
		// handled in HandleTransportPacket.
		if (_requestKind == RequestKind.Client && _packetHandler == null) {
			_packetHandler = CreateAuthenticator();
			_packetHandler.OnReset();
		}
	}

	private void OnAuthenticated() {
		string serviceName;
		lock (_syncRoot) {
			// The authentication handler is swapped for the channel host under the lock, after
			// which group 5–7 packets are rejected.
			serviceName = _packetHandler.ChannelName;
			_channelHost = _packetHandler.CreateProcessor();
			_packetHandler = null;
		}

		if (_requestKind == RequestKind.Server) {
			LogFormat(LogLevel.Info, StringLookup.GetString(119582), serviceName, _channelHost.ChannelTypeName);
		} else {
			LogFormat(LogLevel.Info, StringLookup.GetString(116721), _channelHost.ChannelTypeName);
		}

		_status = SshConnectionStatus.Connected;
		// The status is set to Connected before the host is initialized. Exceptions from the event
		// handlers below are logged, not propagated.
		_channelHost.Initialize(this);

		try {
			EventHandler handler = Disconnected;
			if (handler != null) {
				handler(this, EventArgs.Empty);
			}
		} catch (Exception e) {
			LogFormat(LogLevel.Error, StringLookup.GetString(119612), e);
		}
	}

	private void OnTimer(object state) {
		int now = Environment.TickCount;
		// Idle time counts from the last packet sent or received.
		int idleSeconds = (now - _lastActivityTicks) / 1000;

		if (_state == TransportState.VersionSent) {
			if (idleSeconds >= VersionTimeout) {
				LogFormat(LogLevel.Info, StringLookup.GetString(119757), idleSeconds);
				Disconnect(StringLookup.GetString(119691), SshDisconnectReason.ByApplication);
			}
			return;
		}

		// While a key exchange runs, only its timeout is checked; re-keying and keep-alive wait.
		if (_keyExchange != null) {
			if (idleSeconds >= KeyExchangeTimeout) {
				LogFormat(LogLevel.Info, StringLookup.GetString(119721), idleSeconds);
				Disconnect(StringLookup.GetString(121969), SshDisconnectReason.KeyExchangeFailed);
			}
			return;
		}

		int secondsSinceKeyExchange = (now - _lastKeyExchangeTicks) / 1000;

		if (_channelHost == null) {
			// Before a channel host exists, the connection is dropped only during authentication
			// and only when ReconnectMinInterval is at least 10 and has elapsed since the last key
			// exchange. Values below 10 disable this check.
			if (_packetHandler == null || _reconnectMinInterval < 10 || secondsSinceKeyExchange < _reconnectMinInterval) {
				return;
			}
			LogFormat(LogLevel.Info, StringLookup.GetString(121881), secondsSinceKeyExchange);
			Disconnect(StringLookup.GetString(122065), SshDisconnectReason.ByApplication);
			return;
		}

		// KeepAliveInterval values below 10 disable this check. When it is enabled, inactivity is
		// measured from the last channel data or from any packet, depending on
		// UseDataTimeForKeepAlive, and reaching the interval disconnects.
		if (_keepAliveInterval >= 10) {
			int inactiveSeconds;
			if (_useDataTimeForKeepAlive) {
				inactiveSeconds = (now - _lastDataTicks) / 1000;
			} else {
				inactiveSeconds = idleSeconds;
			}
			if (inactiveSeconds >= _keepAliveInterval) {
				LogFormat(LogLevel.Info, StringLookup.GetString(122011), idleSeconds);
				Disconnect(StringLookup.GetString(122018), SshDisconnectReason.ByApplication);
				return;
			}
		}

		// A re-key starts when RekeyIntervalSeconds (10 or more) has passed since the last
		// NEWKEYS, or when RekeyByteLimit (above 0) bytes have moved. For example, with 3600
		// seconds, it starts on the first tick at or after one hour.
		if (_rekeyIntervalSeconds >= 10 && secondsSinceKeyExchange >= _rekeyIntervalSeconds || _rekeyByteLimit > 0L && _bytesSinceKeyExchange >= _rekeyByteLimit) {
			StartKeyExchange();
			return;
		}

		// When KeepAliveFailureCount is at least 10 and the connection has been idle that many
		// seconds, a 4-byte random IGNORE is sent, which also resets the idle time.
		if (_keepAliveFailureCount >= 10 && idleSeconds >= _keepAliveFailureCount) {
			Log(LogLevel.Debug, StringLookup.GetString(122235));
			SendPacket(new IgnorePacket(FeatureFlags2.GetRandomBytes(4)));
		}
	}

	public void RequestDisconnect() {
		// Disconnect is called under the lock; SendPacket takes the same lock again without
		// blocking.
		lock (_syncRoot) {
			Disconnect(StringLookup.GetString(10996), SshDisconnectReason.ByApplication);
		}
	}

	public void Dispose() {
		lock (_syncRoot) {
			_status = SshConnectionStatus.Closed;
			_state = TransportState.Closed;
			try {
				_channel.Close();
			} catch (ObjectDisposedException) {
			}
		}

		// Open channels are closed outside the lock.
		ChannelHost host = _channelHost;
		if (host != null) {
			host.CloseAll();
		}
	}

	private void Disconnect(string message, SshDisconnectReason reason) {
		if (_state != TransportState.Closed) {
			try {
				// With the identification exchanged or later, a DISCONNECT packet is sent. In
				// Initial the message goes out as raw ASCII, and in VersionSent nothing is sent.
				switch (_state) {
					case TransportState.VersionReceived:
					case TransportState.Established:
					case TransportState.Disconnecting:
						DisconnectPacket packet = new DisconnectPacket(reason, message);
						SendPacket(packet);
						break;
					case TransportState.Initial:
						byte[] data = Encoding.ASCII.GetBytes(message);
						_channel.Send(data, 0, data.Length);
						break;
				}
			} catch (ObjectDisposedException) {
				Log(LogLevel.Debug, StringLookup.GetString(122208));
			} catch (SocketException e) {
				int code = NetworkHelper.ErrorCode(e);
				// Only an aborted connection (10053) is tolerated. Other socket errors are
				// rethrown with the same code and skip the Dispose below.
				if (code != 10053) {
					throw new SocketException(code);
				}
				Log(LogLevel.Debug, StringLookup.GetString(122208));
			}
		}
		Dispose();
	}

	private void CloseConnection(Exception error) {
		try {
			ProtocolException protocolError = error as ProtocolException;
			try {
				// A null error means a normal close, so nothing is sent. Transient protocol errors
				// send their own reason, socket errors send nothing and other errors send a
				// generic ByApplication message.
				if (error != null) {
					if (protocolError != null && protocolError.IsTransient) {
						Disconnect(protocolError.Message, protocolError.ErrorKind);
					} else if (!(error is SocketException)) {
						Disconnect(StringLookup.GetString(130923), SshDisconnectReason.ByApplication);
					}
				}
			} catch {
			}

			try {
				ChannelHost host;
				lock (_syncRoot) {
					_status = SshConnectionStatus.Closed;
					_state = TransportState.Closed;
					// Closing the socket and disposing the timer both happen under the lock, so no
					// send can run at the same moment.
					_channel.Close();
					_timer.Dispose();
					host = _channelHost;
				}
				if (host != null) {
					host.CloseAll();
				}
			} catch (Exception e) {
				Log(LogLevel.Error, e.Message);
			}

			// Error is raised even on a normal close; in that case the error is null.
			try {
				EventHandler<ValueEventArgs<Exception>> handler = Error;
				if (handler != null) {
					handler(this, new ValueEventArgs<Exception>(error));
				}
			} catch (Exception e) {
				LogFormat(LogLevel.Error, StringLookup.GetString(122155), e);
			}
		} catch {
		}
	}

	/// <summary>
	/// Phases in order: Connect moves to VersionSent, a valid peer identification to
	/// VersionReceived and the first NEWKEYS to Established, which re-keys keep. A DISCONNECT
	/// received moves to Disconnecting, and any close ends in Closed.
	/// </summary>
	internal enum TransportState : int {
		Initial = 0,
		VersionSent = 1,
		VersionReceived = 2,
		Established = 3,
		Disconnecting = 4,
		Closed = 5,
	}
}
