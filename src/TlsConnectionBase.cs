/*
 * Implements the record layer of a TLS/SSL connection over an ISocket. Incoming bytes are gathered
 * in a receive buffer, cut into records, passed through the active read cipher and dispatched by
 * content type: handshake and alert bytes go to abstract methods a subclass implements, and
 * application data is queued for Read. Outgoing data is split into records of at most 16384
 * plaintext bytes, passed through the active write cipher and queued until FlushOutgoing sends it.
 * Ciphers switch in two steps: a subclass stores the next cipher, and a change-cipher-spec record
 * promotes it to active. Errors pass through HandleError, which marks the state Closed, may send a
 * fatal alert and returns the exception to throw.
 */
using System;
using System.Text;
using Rebex;
using System.Net.Sockets;
using System.Threading;
using Rebex.Net;
using System.IO;

internal abstract class TlsConnectionBase
{
	/// <summary>
	/// Record size limits: 16384 is 2^14, and the compressed and ciphertext limits add 1024 and
	/// 2048 to it. The buffer size 18437 is the 18432 ciphertext limit plus a five-byte record
	/// header.
	/// </summary>
	public const int MaxPlaintextLength = 16384;

	public const int MaxCompressedLength = 17408;

	public const int MaxCiphertextLength = 18432;

	public const int RecordBufferSize = 18437;

	private TlsSocket2 owner;

	private ISocket transport;

	private int readTimeout;

	/// <summary>
	/// Volatile because some paths read it outside any lock; writes happen under syncRoot. It moves
	/// through None, Handshake, Secured and Closed.
	/// </summary>
	private volatile TlsVersion2 state;

	private TlsSettings parameters;

	/// <summary>
	/// Starts as ICipher.Passthrough, which ProcessApplicationData treats as "no cipher negotiated
	/// yet". Replaced only when a change-cipher-spec record is processed; CloseTransport releases
	/// it and sets it to null.
	/// </summary>
	private ICipher activeReadCipher = ICipher.Passthrough;

	private ICipher activeWriteCipher = ICipher.Passthrough;

	/// <summary>
	/// Set by a subclass through ReadCipher or WriteCipher, and promoted to active by a
	/// change-cipher-spec record in that direction.
	/// </summary>
	private ICipher nextReadCipher = null;

	private ICipher nextWriteCipher = null;

	/// <summary>
	/// One handshake message can span several records, and one record can hold several messages, so
	/// bytes collect here until a whole message is present.
	/// </summary>
	private readonly ByteBuffer handshakeData = new ByteBuffer();

	/// <summary>
	/// int.MaxValue means the current message header has not been parsed yet.
	/// </summary>
	private int handshakeMessageLength = int.MaxValue;

	/// <summary>
	/// Alerts are two bytes and may be split across records; the first byte waits here, and -1
	/// means none is waiting.
	/// </summary>
	private int pendingAlertByte = -1;

	/// <summary>
	/// Holds one record copied out of receiveBuffer, which the read cipher transforms in place
	/// before dispatch.
	/// </summary>
	private readonly byte[] recordBuffer = new byte[RecordBufferSize];

	/// <summary>
	/// Raw socket bytes; it may hold a partial record or the start of the next one. receivedLength
	/// counts the valid bytes at its front.
	/// </summary>
	private readonly byte[] receiveBuffer = new byte[RecordBufferSize];

	private int receivedLength = 0;

	/// <summary>
	/// Decrypted application payload that Read has not returned yet.
	/// </summary>
	private readonly ByteBuffer applicationData = new ByteBuffer();

	/// <summary>
	/// Set by Close and cleared by OnHandshakeCompleted. Write5 waits while it is set.
	/// </summary>
	private bool handshakePending;

	private bool hasPendingOutput;

	/// <summary>
	/// Ensures only one thread runs ReceiveRecord at a time.
	/// </summary>
	private bool receiving;

	private bool shutdownStarted;

	private readonly byte[] sendBuffer = new byte[RecordBufferSize];

	/// <summary>
	/// Holds the zero-length application data record sent before each non-empty one when
	/// emptyRecordRequired is set.
	/// </summary>
	private byte[] emptyRecordBuffer = new byte[RecordBufferSize];

	/// <summary>
	/// Encrypted records queue here until FlushOutgoing sends them in a single call.
	/// </summary>
	private MemoryStream outgoing = new MemoryStream();

	protected bool emptyRecordRequired = false;

	/// <summary>
	/// Wire version with the major byte high, e.g. 768 is 0x0300. It is adopted from the first
	/// record received during a handshake.
	/// </summary>
	protected int version;

	/// <summary>
	/// syncRoot guards state and flags, and sendLock serializes record building with flushing.
	/// writeLock and readLock serialize callers of Write5 and Read.
	/// </summary>
	private readonly object syncRoot = new object();

	private readonly object sendLock = new object();

	private readonly object writeLock = new object();

	private readonly object readLock = new object();

	private bool closedNotified;

	private ILogWriter logger = null;

	protected abstract void ProcessHandshakeMessage(byte[] buffer, int offset, int count);

	protected abstract void ProcessAlert(byte[] buffer, int offset, int count);

	protected abstract void OnCloseNotify();

	protected void LogBytes(LogLevel level, string message, byte[] buffer, int offset, int count)
	{
		// The logger is copied to a local so a concurrent Logger change cannot null it between the
		// check and the call; each helper formats only when the level passes.
		ILogWriter logWriter = logger;
		if (logWriter != null && logWriter.Level <= level)
		{
			logWriter.Write(level, typeof(TlsSocket2), transport.GetHashCode(), StringLookup.GetString(28292), message, buffer, offset, count);
		}
	}

	protected void LogFormat(LogLevel level, string format, params object[] args)
	{
		ILogWriter logWriter = logger;
		if (logWriter != null && logWriter.Level <= level)
		{
			logWriter.Write(level, typeof(TlsSocket2), transport.GetHashCode(), StringLookup.GetString(28292), StringUtilities.Format(format, args));
		}
	}

	protected void Log(LogLevel level, string message)
	{
		ILogWriter logWriter = logger;
		if (logWriter != null && logWriter.Level <= level)
		{
			logWriter.Write(level, typeof(TlsSocket2), transport.GetHashCode(), StringLookup.GetString(28292), message);
		}
	}

	protected void LogLazy(LogLevel level, Func<string> messageFactory)
	{
		ILogWriter logWriter = logger;
		if (logWriter != null && logWriter.Level <= level)
		{
			// The factory runs only when the level is enabled, so costly messages are not built
			// otherwise.
			logWriter.Write(level, typeof(TlsSocket2), transport.GetHashCode(), StringLookup.GetString(28292), messageFactory());
		}
	}

	public ILogWriter Logger
	{
		get
		{
			return logger;
		}
		set
		{
			logger = value;
		}
	}

	public ISocket Transport
	{
		get
		{
			return transport;
		}
	}

	public int ReadTimeout
	{
		get
		{
			return readTimeout;
		}
		set
		{
			// Non-positive values and int.MaxValue become -1, meaning no timeout;
			// FillReceiveBuffer enforces a timeout only when it is greater than 0.
			if (value <= 0 || value == int.MaxValue)
			{
				value = -1;
			}
			readTimeout = value;
		}
	}

	public TlsSettings Parameters
	{
		get
		{
			return parameters;
		}
	}

	public TlsVersion2 State
	{
		get
		{
			return state;
		}
	}

	public TlsProtocol ProtocolVersion
	{
		get
		{
			return (TlsProtocol)version;
		}
	}

	protected bool TryBeginHandshake()
	{
		// Check and set happen under one lock, so two threads cannot both start a handshake; the
		// second gets false.
		lock (syncRoot)
		{
			if (state == TlsVersion2.Handshake)
			{
				return false;
			}
			state = TlsVersion2.Handshake;
		}
		return true;
	}

	public bool HasBufferedData
	{
		get
		{
			lock (syncRoot)
			{
				// True while the connection is not Closed, and also after close while decrypted
				// data remains to be read.
				return state != TlsVersion2.Closed || applicationData.Length > 0;
			}
		}
	}

	/// <summary>
	/// Gets or sets the next read cipher, not the active one; PendingReadCipher returns the active
	/// one.
	/// </summary>
	internal ICipher ReadCipher
	{
		get
		{
			return nextReadCipher;
		}
		set
		{
			nextReadCipher = value;
		}
	}

	internal ICipher WriteCipher
	{
		get
		{
			return nextWriteCipher;
		}
		set
		{
			nextWriteCipher = value;
		}
	}

	internal ICipher PendingReadCipher
	{
		get
		{
			return activeReadCipher;
		}
	}

	internal ICipher PendingWriteCipher
	{
		get
		{
			return activeWriteCipher;
		}
	}

	protected TlsConnectionBase(TlsSocket2 owner, ISocket transport, TlsSettings parameters)
	{
		this.owner = owner;
		this.transport = transport;
		this.parameters = parameters;
		version = 768;
	}

	/// <summary>
	/// The record is accepted only when a next read cipher is waiting and the payload is exactly
	/// the single byte 1. The old cipher is released after the swap.
	/// </summary>
	private void ProcessChangeCipherSpec(byte[] buffer, int offset, int count)
	{
		if (nextReadCipher == null)
		{
			throw new TlsException(AlertCode.UnexpectedMessage, StringUtilities.Format(StringLookup.GetString(3465), new object[1] { StringLookup.GetString(3152) }));
		}
		if (count != 1)
		{
			throw new TlsException(AlertCode.DecodeError, StringUtilities.Format(StringLookup.GetString(1921), new object[1] { StringLookup.GetString(3152) }));
		}
		if (buffer[offset] != 1)
		{
			throw new TlsException(AlertCode.DecodeError, StringUtilities.Format(StringLookup.GetString(1921), new object[1] { StringLookup.GetString(3152) }));
		}
		ICipher previousCipher = activeReadCipher;
		activeReadCipher = nextReadCipher;
		nextReadCipher = null;
		if (previousCipher != null)
		{
			previousCipher.Release();
		}
		owner.NotifyDebugWithData(TlsDebugEventType.ChangeCipherSpec, ProxyType2.Received, TlsDebugLevel.Verbose, buffer, offset, count);
	}

	private void ProcessSslv2Message(byte[] buffer, int offset, int count)
	{
		ProcessHandshakeMessage(buffer, offset, count);
	}

	private void ProcessHandshake(byte[] buffer, int offset, int count)
	{
		// Messages are parsed from offset 0 of handshakeData, and each is removed after
		// processing, so the next header always starts at offset 0.
		handshakeData.Write(buffer, offset, count);
		while (handshakeData.Length >= TlsConstants.HandshakeHeaderLength)
		{
			if (handshakeMessageLength == int.MaxValue)
			{
				// The length is a 24-bit big-endian field in bytes 1 to 3 plus the header; e.g.
				// bytes 00 01 00 give HandshakeHeaderLength + 256.
				handshakeMessageLength = TlsConstants.HandshakeHeaderLength + handshakeData[1] * 65536 + handshakeData[2] * 256 + handshakeData[3];
			}
			if (handshakeData.Length < handshakeMessageLength)
			{
				break;
			}
			// The whole message, header included, goes to the subclass.
			ProcessHandshakeMessage(handshakeData.GetBuffer(), 0, handshakeMessageLength);
			handshakeData.DiscardPrefix(handshakeMessageLength);
			handshakeMessageLength = int.MaxValue;
		}
	}

	/// <summary>
	/// An empty alert record is a decode error. Bytes are consumed in pairs; e.g. a three-byte
	/// record yields one alert and stores its third byte, which the first byte of the next alert
	/// record completes.
	/// </summary>
	private void ProcessAlertData(byte[] buffer, int offset, int count)
	{
		if (count == 0)
		{
			throw new TlsException(AlertCode.DecodeError, StringUtilities.Format(StringLookup.GetString(1921), new object[1] { StringLookup.GetString(795) }));
		}
		if (pendingAlertByte != -1)
		{
			byte[] alert = new byte[2];
			alert[0] = (byte)pendingAlertByte;
			alert[1] = buffer[offset];
			ProcessAlert(alert, 0, 2);
			pendingAlertByte = -1;
			offset++;
			count--;
		}
		while (count > 1)
		{
			ProcessAlert(buffer, offset, 2);
			offset += 2;
			count -= 2;
		}
		if (count == 1)
		{
			pendingAlertByte = buffer[offset];
		}
	}

	private void ProcessApplicationData(byte[] buffer, int offset, int count)
	{
		lock (syncRoot)
		{
			// Application data is rejected until a change-cipher-spec has replaced the passthrough
			// read cipher.
			if (activeReadCipher == ICipher.Passthrough)
			{
				throw new TlsException(AlertCode.UnexpectedMessage, StringLookup.GetString(3504));
			}
			applicationData.Write(buffer, offset, count);
		}
	}

	/// <summary>
	/// Returns true once at least the required bytes are buffered. Returns false if the state is
	/// already Closed, discarding buffered bytes, or if the peer ends the stream, which also closes
	/// the transport.
	/// </summary>
	private bool FillReceiveBuffer(int required)
	{
		if (receivedLength >= required)
		{
			return true;
		}
		if (state == TlsVersion2.Closed)
		{
			LogBytes(LogLevel.Debug, StringLookup.GetString(3657), receiveBuffer, 0, receivedLength);
			receivedLength = 0;
			return false;
		}
		// The socket is polled in one-second slices (1000000 microseconds) so the timeout can be
		// checked between them; e.g. with readTimeout 5000, the first failed poll more than 5000
		// ms after start throws.
		int start = ((readTimeout <= 0) ? 0 : Environment.TickCount);
		while (true)
		{
			if (!transport.Poll(1000000, SelectMode.SelectRead))
			{
				if (readTimeout > 0 && Environment.TickCount - start > readTimeout)
				{
					throw new TlsException(StringLookup.GetString(24030));
				}
				continue;
			}
			int received;
			try
			{
				// A transport that reports it is not connected is treated as end of stream. Each
				// receive is capped at the free space left in receiveBuffer.
				received = ((!transport.IsConnected) ? 0 : transport.Receive(receiveBuffer, receivedLength, RecordBufferSize - receivedLength, SocketFlags.None));
			}
			catch (SocketException)
			{
				LogFormat(LogLevel.Debug, StringLookup.GetString(3600), new object[1] { receivedLength });
				throw;
			}
			if (received == 0)
			{
				LogFormat(LogLevel.Debug, StringLookup.GetString(3805), new object[1] { receivedLength });
				CloseTransport();
				NotifyClosed();
				return false;
			}
			receivedLength += received;
			if (receivedLength >= required)
			{
				return true;
			}
		}
	}

	/// <summary>
	/// Returns the length of the processed record, header included, or 0 when the stream ended
	/// before a header arrived.
	/// </summary>
	private int ReadRecord()
	{
		if (!FillReceiveBuffer(TlsConstants.RecordHeaderLength))
		{
			return 0;
		}
		int length = 0;
		int recordVersion = (receiveBuffer[1] << 8) + receiveBuffer[2];
		// A version outside 0x0100 to 0x03FF is accepted only during a handshake, and only as an
		// SSLv2-format client hello.
		if (recordVersion < 256 || recordVersion >= 1024)
		{
			if (state == TlsVersion2.Handshake)
			{
				// The SSLv2 length is taken from the first two bytes with the top two bits masked
				// off. The message type is at byte 2 when the top bit is set, otherwise at byte 3.
				length = ((receiveBuffer[0] & 63) << 8) + receiveBuffer[1];
				if (length > 0)
				{
					byte messageType = (((receiveBuffer[0] & 128) == 0) ? receiveBuffer[3] : receiveBuffer[2]);
					if (messageType == 1)
					{
						// Only type 1 is accepted. The header is dropped in place (three bytes
						// when the top bit is clear, two when set), leaving the type followed by
						// two version bytes, and receivedLength shrinks to match.
						if ((receiveBuffer[0] & 128) == 0)
						{
							receiveBuffer[0] = messageType;
							receiveBuffer[1] = receiveBuffer[4];
							Array.Copy(receiveBuffer, 5, receiveBuffer, 2, receivedLength - 5);
							receivedLength -= 3;
						}
						else
						{
							receiveBuffer[0] = messageType;
							receiveBuffer[1] = receiveBuffer[3];
							receiveBuffer[2] = receiveBuffer[4];
							Array.Copy(receiveBuffer, 5, receiveBuffer, 3, receivedLength - 5);
							receivedLength -= 2;
						}
					}
					else
					{
						length = 0;
					}
				}
			}
			if (length == 0)
			{
				LogBytes(LogLevel.Debug, StringLookup.GetString(3813), receiveBuffer, 0, receivedLength);
				// Any other unrecognized header fails with ProtocolVersion, and its first four
				// bytes are attached as ASCII to the exception data.
				string header = TextEncodings.AsciiEncoding.GetString(receiveBuffer, 0, 4);
				TlsException ex = new TlsException(AlertCode.ProtocolVersion);
				ex.Data[StringLookup.GetString(3720)] = header;
				throw ex;
			}
		}
		else
		{
			// Normal records have a two-byte big-endian length after the header; e.g. length bytes
			// 00 20 give 32 + RecordHeaderLength.
			length = (receiveBuffer[3] << 8) + receiveBuffer[4] + TlsConstants.RecordHeaderLength;
		}
		if (length > RecordBufferSize)
		{
			throw new TlsException(AlertCode.DecodeError);
		}
		// If the stream ends before the full record arrives, an exception is thrown.
		if (length > receivedLength && !FillReceiveBuffer(length))
		{
			throw new TlsException(StringLookup.GetString(3712));
		}
		lock (syncRoot)
		{
			// A different version is allowed only during a handshake, where it is adopted. For
			// versions below 768, a fixed five-byte reply is sent directly on the transport first.
			if (version != recordVersion)
			{
				if (state != TlsVersion2.Handshake)
				{
					throw new TlsException(AlertCode.ProtocolVersion);
				}
				if (recordVersion < 768)
				{
					byte[] array = new byte[5] { 128, 3, 0, 0, 1 };
					transport.Send(array, 0, array.Length, SocketFlags.None);
				}
				version = recordVersion;
			}
		}
		// The cipher works on the copy. The consumed bytes are then removed, and any bytes of the
		// next record move to the front of receiveBuffer.
		Array.Copy(receiveBuffer, 0, recordBuffer, 0, length);
		int decryptedLength = activeReadCipher.ProcessRecord(recordBuffer, length);
		receivedLength -= length;
		Array.Copy(receiveBuffer, length, receiveBuffer, 0, receivedLength);
		return decryptedLength;
	}

	internal void ReceiveRecord()
	{
		lock (syncRoot)
		{
			// A second caller only yields and returns, so callers such as Read and Close must loop
			// until their condition changes.
			if (receiving)
			{
				Thread.Sleep(0);
				return;
			}
			receiving = true;
		}
		try
		{
			// A null read cipher means CloseTransport has already run.
			if (activeReadCipher == null)
			{
				return;
			}
			int length = ReadRecord();
			if (length == 0)
			{
				return;
			}
			LogBytes(LogLevel.Verbose, StringLookup.GetString(3916), recordBuffer, 0, length);
			// Records with nothing beyond the header are ignored.
			if (length > TlsConstants.RecordHeaderLength)
			{
				switch (recordBuffer[0])
				{
				case 1:
					// Type 1 arrives here only from the SSLv2 rewrite in ReadRecord, so the whole
					// rewritten buffer is passed along.
					ProcessSslv2Message(recordBuffer, 0, length);
					break;
				case 22:
					ProcessHandshake(recordBuffer, TlsConstants.RecordHeaderLength, length - TlsConstants.RecordHeaderLength);
					break;
				case 20:
					ProcessChangeCipherSpec(recordBuffer, TlsConstants.RecordHeaderLength, length - TlsConstants.RecordHeaderLength);
					break;
				case 21:
					ProcessAlertData(recordBuffer, TlsConstants.RecordHeaderLength, length - TlsConstants.RecordHeaderLength);
					break;
				case 23:
					ProcessApplicationData(recordBuffer, TlsConstants.RecordHeaderLength, length - TlsConstants.RecordHeaderLength);
					break;
				default:
					owner.NotifyDebugWithData(TlsDebugEventType.UnknownMessageType, ProxyType2.Received, TlsDebugLevel.Verbose, recordBuffer, TlsConstants.RecordHeaderLength, length - TlsConstants.RecordHeaderLength);
					break;
				}
			}
		}
		catch (SocketException socketError)
		{
			// HandleError marks the connection closed and returns the exception that is thrown
			// here.
			throw HandleError(socketError, StringLookup.GetString(3958));
		}
		catch (Exception error)
		{
			throw HandleError(error, StringLookup.GetString(2231));
		}
		finally
		{
			lock (syncRoot)
			{
				receiving = false;
			}
		}
	}

	/// <summary>
	/// Output is only queued here; FlushOutgoing must follow. Oversized input is split recursively,
	/// e.g. 40000 bytes become records of 16384, 16384 and 7232.
	/// </summary>
	protected void SendRecord(TlsContentType contentType, byte[] buffer, int offset, int count)
	{
		while (count > MaxPlaintextLength)
		{
			SendRecord(contentType, buffer, offset, MaxPlaintextLength);
			offset += MaxPlaintextLength;
			count -= MaxPlaintextLength;
		}
		lock (sendLock)
		{
			Array.Copy(buffer, offset, sendBuffer, TlsConstants.RecordHeaderLength, count);
			sendBuffer[0] = (byte)contentType;
			sendBuffer[1] = (byte)(version >> 8);
			sendBuffer[2] = (byte)(version & 0xFF);
			sendBuffer[3] = (byte)(count >> 8);
			sendBuffer[4] = (byte)(count & 0xFF);
			// When emptyRecordRequired is set, each non-empty application data record is preceded
			// by an encrypted zero-length one.
			if (count > 0 && emptyRecordRequired && contentType == TlsContentType.ApplicationData)
			{
				emptyRecordBuffer[0] = 23;
				emptyRecordBuffer[1] = sendBuffer[1];
				emptyRecordBuffer[2] = sendBuffer[2];
				emptyRecordBuffer[3] = 0;
				emptyRecordBuffer[4] = 0;
				LogBytes(LogLevel.Verbose, StringLookup.GetString(3936), emptyRecordBuffer, 0, TlsConstants.RecordHeaderLength);
				int emptyLength = activeWriteCipher.ProcessRecord(emptyRecordBuffer, TlsConstants.RecordHeaderLength);
				outgoing.Write(emptyRecordBuffer, 0, emptyLength);
			}
			LogBytes(LogLevel.Verbose, StringLookup.GetString(3936), sendBuffer, 0, count + TlsConstants.RecordHeaderLength);
			int encryptedLength = activeWriteCipher.ProcessRecord(sendBuffer, count + TlsConstants.RecordHeaderLength);
			// The change-cipher-spec record itself goes out under the old cipher; only later
			// records use the promoted one.
			if (contentType == TlsContentType.ChangeCipherSpec)
			{
				ICipher previousCipher = activeWriteCipher;
				activeWriteCipher = nextWriteCipher;
				nextWriteCipher = null;
				if (previousCipher != null)
				{
					previousCipher.Release();
				}
			}
			outgoing.Write(sendBuffer, 0, encryptedLength);
			lock (syncRoot)
			{
				hasPendingOutput = true;
			}
		}
	}

	internal void FlushOutgoing()
	{
		lock (sendLock)
		{
			if (outgoing.Length == 0)
			{
				return;
			}
			try
			{
				// All queued records go out in one Send.
				transport.Send(outgoing.GetBuffer(), 0, (int)outgoing.Length, SocketFlags.None);
			}
			finally
			{
				// The queue is cleared even when Send throws, so those bytes are dropped rather
				// than resent.
				outgoing.SetLength(0L);
				lock (syncRoot)
				{
					hasPendingOutput = false;
				}
			}
		}
	}

	internal void OnHandshakeCompleted()
	{
		lock (syncRoot)
		{
			// Only Handshake moves to Secured, but handshakePending is cleared in every case,
			// releasing Write5 waiters and ending the Close loop.
			if (state == TlsVersion2.Handshake)
			{
				state = TlsVersion2.Secured;
			}
			handshakePending = false;
		}
		owner.NotifyDebug(TlsDebugEventType.Secured, ProxyType2.None, TlsDebugLevel.Info);
	}

	protected void SendAlert(byte level, byte description, bool keepTransport)
	{
		Alert alert = new Alert(level, description);
		byte[] data = alert.ToBytes();
		// Level 2 is fatal. A fatal alert, or description 0 at any level, closes the connection.
		bool fatal = level == 2;
		bool closing = fatal || description == 0;
		// After Shutdown has begun, a call without keepTransport only sets the state to None and
		// sends nothing. A call with keepTransport sends, but is not treated as closing.
		if (shutdownStarted)
		{
			if (!keepTransport)
			{
				lock (syncRoot)
				{
					state = TlsVersion2.None;
				}
				return;
			}
			closing = false;
		}
		owner.NotifyDebugWithData(TlsDebugEventType.Alert, ProxyType2.Sent, TlsDebugLevel.Info, data, 0, data.Length);
		if (closing)
		{
			NotifyClosed();
		}
		try
		{
			SendRecord(alert.ContentType, data, 0, data.Length);
			FlushOutgoing();
			if (closing)
			{
				lock (syncRoot)
				{
					state = TlsVersion2.Closed;
					// Only the sending direction is shut down, so the peer's reply can still be
					// read.
					transport.Shutdown(SocketShutdown.Send);
				}
				if (!keepTransport)
				{
					CloseTransport();
				}
			}
		}
		catch (Exception ex)
		{
			CloseTransport();
			// Socket and disposed-object errors while sending a closing alert are swallowed after
			// the transport is closed.
			if (ex is SocketException || ex is ObjectDisposedException)
			{
				if (closing)
				{
					return;
				}
			}
			throw HandleError(ex, StringLookup.GetString(3854));
		}
	}

	public void Write5(byte[] buffer, int offset, int count)
	{
		lock (writeLock)
		{
			bool pending;
			lock (syncRoot)
			{
				// None and Closed are rejected with different exception types.
				if (state == TlsVersion2.None)
				{
					throw new TlsException(StringLookup.GetString(3194));
				}
				if (state == TlsVersion2.Closed)
				{
					throw new InvalidOperationException(StringLookup.GetString(4043));
				}
				pending = handshakePending;
			}
			// Polls every millisecond until the operation started by Close finishes.
			while (pending)
			{
				Thread.Sleep(1);
				lock (syncRoot)
				{
					pending = handshakePending;
				}
			}
			SendRecord(TlsContentType.ApplicationData, buffer, offset, count);
			try
			{
				FlushOutgoing();
			}
			catch (Exception error)
			{
				throw HandleError(error, StringLookup.GetString(3885));
			}
		}
	}

	/// <summary>
	/// Returns 0 at end of stream. With singleAttempt, at most one record is received, so it may
	/// return 0 while still open; e.g. with 100 bytes buffered and count 30, it returns 30 and
	/// keeps 70.
	/// </summary>
	public int Read(byte[] buffer, int offset, int count, bool singleAttempt)
	{
		lock (readLock)
		{
			lock (syncRoot)
			{
				if (state == TlsVersion2.None)
				{
					throw new TlsException(StringLookup.GetString(3194));
				}
				if (applicationData.Length == 0 && state == TlsVersion2.Closed)
				{
					return 0;
				}
			}
			do
			{
				lock (syncRoot)
				{
					if (applicationData.Length > 0)
					{
						break;
					}
					if (state == TlsVersion2.Closed)
					{
						return 0;
					}
				}
				ReceiveRecord();
			}
			while (!singleAttempt);
			int copied = Math.Min(count, (int)applicationData.Length);
			Array.Copy(applicationData.GetBuffer(), 0, buffer, offset, copied);
			applicationData.DiscardPrefix(copied);
			return copied;
		}
	}

	/// <summary>
	/// handshakePending doubles as an in-progress flag: a concurrent second call returns at once.
	/// Otherwise it pumps records until OnHandshakeCompleted clears the flag.
	/// </summary>
	public void Close()
	{
		lock (syncRoot)
		{
			if (handshakePending)
			{
				return;
			}
			handshakePending = true;
		}
		if ((Parameters.Version & TlsVersion.SSL30) != 0)
		{
			Log(LogLevel.Info, StringLookup.GetString(4088));
		}
		OnCloseNotify();
		while (handshakePending)
		{
			ReceiveRecord();
			if (state != TlsVersion2.Closed)
			{
				continue;
			}
			// If the connection closes meanwhile, AllowUnexpectedClose makes this a quiet return;
			// otherwise a ConnectionClosed exception is thrown, with extra text when the
			// configured version is exactly SSL30.
			if ((Parameters.ConfigHandler & ConfigHandler.AllowUnexpectedClose) != 0)
			{
				handshakePending = false;
				return;
			}
			Log(LogLevel.Debug, StringLookup.GetString(4000));
			string text = StringLookup.GetString(3712);
			if (Parameters.Version == TlsVersion.SSL30)
			{
				text += StringLookup.GetString(2155);
			}
			TlsException ex = new TlsException(text);
			ex.SetProblemType(ErrorCode3.ConnectionClosed);
			throw ex;
		}
	}

	internal bool HasBufferedRecord
	{
		get
		{
			// Counts raw bytes received but not yet processed as a record.
			return receivedLength > 0;
		}
	}

	public int BufferedApplicationDataLength
	{
		get
		{
			return (int)applicationData.Length;
		}
	}

	/// <summary>
	/// Throws while Close or another Shutdown is running. Any state other than Secured returns
	/// without doing anything.
	/// </summary>
	public void Shutdown()
	{
		lock (syncRoot)
		{
			if (handshakePending || shutdownStarted)
			{
				throw new TlsException(StringLookup.GetString(2094));
			}
			if (state != TlsVersion2.Secured)
			{
				return;
			}
			shutdownStarted = true;
		}
		if ((Parameters.ConfigHandler & ConfigHandler.SkipCloseNotifyOnShutdown) != 0)
		{
			// With SkipCloseNotifyOnShutdown, no alert is sent and the state just becomes Closed;
			// this is refused while a receive or unflushed output is in progress.
			if (receiving || hasPendingOutput)
			{
				throw new TlsException(StringLookup.GetString(2094));
			}
			lock (syncRoot)
			{
				state = TlsVersion2.Closed;
			}
		}
		else
		{
			// Sends a warning-level close_notify and keeps the transport, then reads until the
			// state leaves Secured. Ending in Closed throws; ending in None, which SendAlert sets
			// when called without keepTransport after shutdown began, is success.
			SendAlert(1, 0, true);
			while (state == TlsVersion2.Secured)
			{
				ReceiveRecord();
			}
			if (state == TlsVersion2.Closed)
			{
				throw new TlsException(StringLookup.GetString(3712));
			}
		}
	}

	private void NotifyClosed()
	{
		// The Closed debug event is raised at most once per connection.
		if (!closedNotified)
		{
			closedNotified = true;
			owner.NotifyDebug(TlsDebugEventType.Closed, ProxyType2.None, TlsDebugLevel.Info);
		}
	}

	private Exception HandleError(Exception error, string context)
	{
		LogFormat(LogLevel.Debug, context + StringLookup.GetString(2193), new object[1] { error });
		bool wrap = true;
		TlsException tlsError = error as TlsException;
		if (tlsError == null)
		{
			SocketException socketError = error as SocketException;
			int errorCode = ((socketError != null) ? NetworkHelper.ErrorCode(socketError) : 0);
			// Winsock codes for not a socket, connection aborted and connection reset become an
			// unwrapped ConnectionClosed exception.
			switch (errorCode)
			{
			case 10038:
			case 10053:
			case 10054:
				tlsError = new TlsException(StringLookup.GetString(3712), error);
				tlsError.SetProblemType(ErrorCode3.ConnectionClosed);
				wrap = false;
				error = tlsError;
				break;
			}
		}
		if (state != TlsVersion2.Closed)
		{
			lock (syncRoot)
			{
				state = TlsVersion2.Closed;
			}
			// When the error came from a received alert, no alert is sent back. Otherwise a fatal
			// alert is attempted with the exception's description, or 80 (internal_error) if it
			// has none, and failures are ignored.
			if (tlsError != null && tlsError.AlertReceived)
			{
				CloseTransport();
			}
			else
			{
				byte description = (byte)((tlsError == null || tlsError.Alert == null) ? 80 : tlsError.Alert.Description);
				try
				{
					SendAlert(2, description, true);
				}
				catch
				{
				}
			}
		}
		NotifyClosed();
		// Other TlsExceptions are wrapped with the same message. Any remaining exception becomes a
		// fatal InternalError.
		if (tlsError != null)
		{
			if (wrap)
			{
				return new TlsException(tlsError.Message, tlsError);
			}
			return tlsError;
		}
		return new TlsException(TlsAlertLevel.Fatal, AlertCode.InternalError, error.Message, error);
	}

	private void CloseTransport()
	{
		// Closes the socket and releases and nulls all four ciphers. Any exception is swallowed.
		lock (syncRoot)
		{
			state = TlsVersion2.Closed;
			try
			{
				transport.Close();
				if (activeReadCipher != null)
				{
					activeReadCipher.Release();
					activeReadCipher = null;
				}
				if (activeWriteCipher != null)
				{
					activeWriteCipher.Release();
					activeWriteCipher = null;
				}
				if (nextReadCipher != null)
				{
					nextReadCipher.Release();
					nextReadCipher = null;
				}
				if (nextWriteCipher != null)
				{
					nextWriteCipher.Release();
					nextWriteCipher = null;
				}
			}
			catch
			{
			}
		}
	}

	public void Abort()
	{
		Log(LogLevel.Debug, StringLookup.GetString(2187));
		lock (syncRoot)
		{
			// If already Closed, it only makes sure the transport is closed.
			if (state == TlsVersion2.Closed)
			{
				CloseTransport();
				return;
			}
			state = TlsVersion2.Closed;
		}
		try
		{
			// Unless SkipCloseNotifyOnAbort is set, a warning close_notify is attempted and any
			// failure is ignored. The transport is closed in every case.
			if (state != TlsVersion2.None && (Parameters.ConfigHandler & ConfigHandler.SkipCloseNotifyOnAbort) == 0)
			{
				SendAlert(1, 0, true);
			}
		}
		catch
		{
		}
		finally
		{
			CloseTransport();
		}
	}
}
