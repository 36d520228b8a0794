/*
 * Runs the record layer of a TLS/SSL connection over an IConnection context. Incoming bytes
 * collect in receiveBuffer, are cut into records, decrypted by the active read cipher and
 * dispatched by content type to handshake reassembly, alert, change-cipher-spec or
 * application-data handlers. Outgoing data is fragmented, encrypted by the active write cipher and
 * queued in writeBuffer until FlushWriteAsync sends it. Subclasses supply handshake logic through
 * WriteAsync, ReadAsync and NegotiateAsync, and stage ciphers via ReadCipher and WriteCipher,
 * which a change-cipher-spec record makes active. ShutdownAsync pumps ReceiveRecordAsync until
 * SecureChannelAsync clears the negotiating flag. Errors funnel through HandleErrorAsync, which
 * marks the connection Closed, tries to send a fatal alert and tears down through AbortAsync.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Rebex;
using Rebex.Net;

internal abstract class TlsConnection
{
    /// <summary>
    /// Largest plaintext payload per record, 2^14 bytes as in the TLS standard; SendRecordAsync
    /// splits anything longer into records of this size.
    /// </summary>
    public const int MaxFragmentLength = 16384;
    /// <summary>
    /// 2^14 + 1024 bytes.
    /// </summary>
    public const int MaxEncryptedFragmentLength = 17408;
    /// <summary>
    /// 2^14 + 2048 bytes, the TLS limit for an encrypted record body.
    /// </summary>
    public const int MaxRecordBufferLength = 18432;
    /// <summary>
    /// MaxRecordBufferLength plus the five-byte record header, so one maximal record fits in each
    /// buffer sized with it.
    /// </summary>
    public const int RecordBufferSize = 18437;

    /// <summary>
    /// Passed to the Alerts read/write checks so any exception they raise is converted through
    /// TlsException.Wrap.
    /// </summary>
    private static readonly Func<Exception, Exception> WrapException = TlsException.Wrap;

    private TlsSocket socket;
    private int timeout;
    /// <summary>
    /// Volatile because several paths (FillBufferAsync, the ShutdownAsync and CloseAsync loops,
    /// HandleErrorAsync) read it without holding stateLock.
    /// </summary>
    private volatile TlsVersion2 state;
    private TlsSettings settings;
    /// <summary>
    /// Staged ciphers set through ReadCipher and WriteCipher; they become active only when a
    /// change-cipher-spec record is received or sent, and are then cleared to null.
    /// </summary>
    private ICipher nextReadCipher;
    private ICipher nextWriteCipher;
    /// <summary>
    /// Count of raw bytes held at the start of receiveBuffer that are not yet consumed as a record.
    /// </summary>
    private int receivedLength;
    /// <summary>
    /// Set by ShutdownAsync while the handshake runs and cleared by SecureChannelAsync; WriteAsync2
    /// waits on it and CloseAsync refuses to run while it is set.
    /// </summary>
    private bool negotiating;
    /// <summary>
    /// receiving guards against two concurrent ReceiveRecordAsync calls; writePending is true from
    /// SendRecordAsync until FlushWriteAsync has sent the queued bytes.
    /// </summary>
    private bool writePending;
    /// <summary>
    /// Read by CloseAsync together with writePending.
    /// </summary>
    private bool receiving;
    /// <summary>
    /// Set by CloseAsync; makes SendAlertAsync either drop the alert or downgrade it to a
    /// non-closing one.
    /// </summary>
    private bool shuttingDown;
    protected bool encryptionEnabled;
    protected int negotiatedVersion;
    private bool closedRaised;
    private ILogWriter logWriter;
    private IConnection context;

    /// <summary>
    /// Both start as NullCipher, so records pass through TransformRecord unchanged until the first
    /// change-cipher-spec; AbortAsync sets them to null.
    /// </summary>
    private ICipher activeReadCipher = ICipher.NullCipher;
    private ICipher activeWriteCipher = ICipher.NullCipher;
    /// <summary>
    /// Accumulates handshake bytes across records until a whole message is available.
    /// </summary>
    private readonly ByteBuffer handshakeBuffer = new ByteBuffer();
    /// <summary>
    /// int.MaxValue means the current message length has not been read from its header yet.
    /// </summary>
    private int handshakeMessageLength = int.MaxValue;
    /// <summary>
    /// -1 means no alert byte is held over; otherwise it is the first byte of an alert whose second
    /// byte arrives in a later record.
    /// </summary>
    private int pendingAlertByte = -1;
    /// <summary>
    /// Receives each complete record copied out of receiveBuffer so it can be decrypted in place.
    /// </summary>
    private readonly byte[] recordBuffer = new byte[RecordBufferSize];
    /// <summary>
    /// Raw socket bytes; may hold a partial record plus the start of the next one.
    /// </summary>
    private readonly byte[] receiveBuffer = new byte[RecordBufferSize];
    private readonly ByteBuffer applicationData = new ByteBuffer();
    private readonly byte[] sendBuffer = new byte[RecordBufferSize];
    /// <summary>
    /// Scratch space for the empty application-data record written before each non-empty one when
    /// encryptionEnabled is set.
    /// </summary>
    private byte[] emptyRecordBuffer = new byte[RecordBufferSize];
    /// <summary>
    /// Collects encrypted records until FlushWriteAsync sends and truncates it.
    /// </summary>
    private MemoryStream writeBuffer = new MemoryStream();
    /// <summary>
    /// Guards state and the negotiating, receiving, writePending flags and applicationData; the
    /// other locks may be held while taking it.
    /// </summary>
    private readonly AsyncLock stateLock = new AsyncLock();
    private readonly ShutdownState alerts = new ShutdownState();
    /// <summary>
    /// writeLock protects sendBuffer, emptyRecordBuffer and writeBuffer; sendLock serialises
    /// WriteAsync2 callers; readLock serialises ReadAsyncInternal callers.
    /// </summary>
    private readonly AsyncLock writeLock = new AsyncLock();
    private readonly AsyncLock sendLock = new AsyncLock();
    private readonly AsyncLock readLock = new AsyncLock();

    protected TlsConnection(TlsSocket socket, IConnection context, TlsSettings settings)
    {
        Context = context;
        this.socket = socket;
        this.settings = settings;
        // 768 is 0x0300, major 3 minor 0 as written in record headers; ReadRecordAsync replaces it
        // with the peer's version during negotiation.
        negotiatedVersion = 768;
    }

    /// <summary>
    /// Called with each complete incoming handshake message (header included) and with record type
    /// 1.
    /// </summary>
    protected abstract Task WriteAsync(byte[] buffer, int offset, int count);

    /// <summary>
    /// Called with each two-byte alert (level, description) reassembled from alert records.
    /// </summary>
    protected abstract Task ReadAsync(byte[] buffer, int offset, int count);

    /// <summary>
    /// Started by ShutdownAsync before it pumps records until negotiation completes.
    /// </summary>
    protected abstract Task NegotiateAsync();

    /// <summary>
    /// Each logging helper checks the writer's level before doing any work, so messages below the
    /// configured level cost nothing to format.
    /// </summary>
    protected void LogBytes(LogLevel level, string message, byte[] buffer, int offset, int count)
    {
        ILogWriter writer = logWriter;
        if (writer != null && writer.Level <= level)
        {
            writer.Write(level, typeof(TlsSocket3), Context.GetHashCode(), StringLookup.GetString(28292), message, buffer, offset, count);
        }
    }

    protected void LogFormat(LogLevel level, string message, params object[] args)
    {
        ILogWriter writer = logWriter;
        if (writer != null && writer.Level <= level)
        {
            writer.Write(level, typeof(TlsSocket3), Context.GetHashCode(), StringLookup.GetString(28292), StringUtilities.Format(message, args));
        }
    }

    protected void LogMessage(LogLevel level, string message)
    {
        ILogWriter writer = logWriter;
        if (writer != null && writer.Level <= level)
        {
            writer.Write(level, typeof(TlsSocket3), Context.GetHashCode(), StringLookup.GetString(28292), message);
        }
    }

    /// <summary>
    /// The factory runs only when the message will actually be written.
    /// </summary>
    protected void LogLazy(LogLevel level, Func<string> messageFactory)
    {
        ILogWriter writer = logWriter;
        if (writer != null && writer.Level <= level)
        {
            writer.Write(level, typeof(TlsSocket3), Context.GetHashCode(), StringLookup.GetString(28292), messageFactory());
        }
    }

    public ILogWriter LogWriter
    {
        get { return logWriter; }
        set { logWriter = value; }
    }

    public IConnection Context
    {
        get { return context; }
        private set { context = value; }
    }

    public int Timeout
    {
        get { return timeout; }
        set
        {
            // Non-positive values and int.MaxValue are normalised to -1; for example 0 and -5 are
            // both stored as -1.
            if (value <= 0 || value == int.MaxValue)
            {
                value = -1;
            }
            timeout = value;
        }
    }

    public TlsSettings Policy
    {
        get { return settings; }
    }

    public TlsVersion2 ConnectionStateValue
    {
        get { return state; }
    }

    public TlsProtocol NegotiatedProtocol
    {
        get { return (TlsProtocol)negotiatedVersion; }
    }

    public Task<bool> HasPendingData
    {
        get { return HasPendingDataAsync(); }
    }

    /// <summary>
    /// Sets the next read cipher, which ProcessChangeCipherSpec requires to be non-null before it
    /// switches over.
    /// </summary>
    internal ICipher ReadCipher
    {
        get { return nextReadCipher; }
        set { nextReadCipher = value; }
    }

    internal ICipher WriteCipher
    {
        get { return nextWriteCipher; }
        set { nextWriteCipher = value; }
    }

    /// <summary>
    /// Returns the cipher currently decrypting incoming records.
    /// </summary>
    internal ICipher PendingReadCipher
    {
        get { return activeReadCipher; }
    }

    /// <summary>
    /// Returns the cipher currently encrypting outgoing records.
    /// </summary>
    internal ICipher PendingWriteCipher
    {
        get { return activeWriteCipher; }
    }

    /// <summary>
    /// True whenever receiveBuffer still holds unconsumed bytes.
    /// </summary>
    internal bool IsEncrypting
    {
        get { return receivedLength > 0; }
    }

    public int ApplicationDataLength
    {
        get { return (int)applicationData.Length; }
    }

    protected ShutdownState Alerts
    {
        get { return alerts; }
    }

    /// <summary>
    /// Moves the state to Negotiating and returns true, or returns false if it already was
    /// Negotiating, so only one caller wins.
    /// </summary>
    protected async Task<bool> AcquireReadLockAsync()
    {
        using (await stateLock.LockAsync().ConfigureAwait2(false))
        {
            if (state == TlsVersion2.Negotiating)
            {
                return false;
            }
            state = TlsVersion2.Negotiating;
        }
        return true;
    }

    /// <summary>
    /// True while the connection is open, and after Closed only while decrypted application data
    /// remains to be read.
    /// </summary>
    private async Task<bool> HasPendingDataAsync()
    {
        using (await stateLock.LockAsync().ConfigureAwait2(false))
        {
            return state != TlsVersion2.Closed || applicationData.Length > 0L;
        }
    }

    /// <summary>
    /// Accepts only a payload of exactly one byte equal to 1, and only when a next read cipher was
    /// staged; then it makes that cipher active and disposes the old one.
    /// </summary>
    private void ProcessChangeCipherSpec(byte[] buffer, int offset, int count)
    {
        if (nextReadCipher == null)
        {
            throw new TlsException(AlertCode.UnexpectedMessage, StringUtilities.Format(StringLookup.GetString(3465), StringLookup.GetString(3152)));
        }
        if (count != 1)
        {
            throw new TlsException(AlertCode.DecodeError, StringUtilities.Format(StringLookup.GetString(1921), StringLookup.GetString(3152)));
        }
        if (buffer[offset] != 1)
        {
            throw new TlsException(AlertCode.DecodeError, StringUtilities.Format(StringLookup.GetString(1921), StringLookup.GetString(3152)));
        }

        // From here every following record is decrypted with the newly staged cipher.
        ICipher previous = activeReadCipher;
        activeReadCipher = nextReadCipher;
        nextReadCipher = null;
        if (previous != null)
        {
            previous.Dispose();
        }

        socket.RaiseDebugEventBuffer(TlsDebugEventType.ChangeCipherSpec, ProxyType2.Received, SslVersion.Detailed, buffer, offset, count);
    }

    /// <summary>
    /// Hands the whole record, header included, to the subclass's handshake handler.
    /// </summary>
    private async Task ProcessSsl2RecordAsync(byte[] buffer, int offset, int count)
    {
        await WriteAsync(buffer, offset, count).ConfigureAwait(false);
    }

    /// <summary>
    /// Handshake messages may span records or share one, so bytes are queued and only whole
    /// messages are passed on.
    /// </summary>
    private async Task ProcessHandshakeAsync(byte[] buffer, int offset, int count)
    {
        handshakeBuffer.Write(buffer, offset, count);
        while (handshakeBuffer.Length >= TlsConstants.HandshakeHeaderLength)
        {
            if (handshakeMessageLength == int.MaxValue)
            {
                // Message length is the header plus the 24-bit big-endian body length in bytes 1
                // to 3; for bytes 00 01 00 that is header + 256.
                handshakeMessageLength = TlsConstants.HandshakeHeaderLength + handshakeBuffer[1] * 65536 + handshakeBuffer[2] * 256 + handshakeBuffer[3];
            }
            // Wait for more records until the whole message has arrived; the parsed length is kept
            // for the next call.
            if (handshakeBuffer.Length < handshakeMessageLength)
            {
                break;
            }

            await WriteAsync(handshakeBuffer.GetBuffer(), 0, handshakeMessageLength).ConfigureAwait(false);
            handshakeBuffer.DiscardPrefix(handshakeMessageLength);
            // Reset the sentinel so the next message's header is parsed.
            handshakeMessageLength = int.MaxValue;
        }
    }

    /// <summary>
    /// Alerts are two bytes each, but a record may hold an odd count, so a trailing byte is carried
    /// over in pendingAlertByte.
    /// </summary>
    private async Task ProcessAlertAsync(byte[] buffer, int offset, int count)
    {
        if (count == 0)
        {
            throw new TlsException(AlertCode.DecodeError, StringUtilities.Format(StringLookup.GetString(1921), StringLookup.GetString(795)));
        }

        // Complete the carried-over alert with this record's first byte; for example 3 bytes then
        // 1 byte yields two alerts.
        if (pendingAlertByte != -1)
        {
            byte[] alert = new byte[2];
            alert[0] = (byte)pendingAlertByte;
            alert[1] = buffer[offset];
            await ReadAsync(alert, 0, 2).ConfigureAwait(false);
            pendingAlertByte = -1;
            offset++;
            count--;
        }

        while (count > 1)
        {
            await ReadAsync(buffer, offset, 2).ConfigureAwait(false);
            offset += 2;
            count -= 2;
        }

        // Keep the odd byte for the next alert record.
        if (count == 1)
        {
            pendingAlertByte = buffer[offset];
        }
    }

    private async Task ProcessApplicationDataAsync(byte[] buffer, int offset, int count)
    {
        using (await stateLock.LockAsync().ConfigureAwait2(false))
        {
            // Application data is rejected while the NullCipher is still active, that is before
            // any change-cipher-spec was received.
            if (activeReadCipher == ICipher.NullCipher)
            {
                throw new TlsException(AlertCode.UnexpectedMessage, StringLookup.GetString(3504));
            }
            applicationData.Write(buffer, offset, count);
        }
    }

    /// <summary>
    /// Reads from the context until at least count bytes are buffered; returns false if the state
    /// is already Closed (discarding buffered bytes) or the peer closes the stream.
    /// </summary>
    private async Task<bool> FillBufferAsync(int count)
    {
        if (receivedLength >= count)
        {
            return true;
        }

        if (state == TlsVersion2.Closed)
        {
            LogBytes(LogLevel.Debug, StringLookup.GetString(3657), receiveBuffer, 0, receivedLength);
            receivedLength = 0;
            return false;
        }

        do
        {
            int read;
            try
            {
                // Reads into the free tail of receiveBuffer after the bytes already held.
                Segment<byte> segment = ArrayExtensions.SliceRange(receiveBuffer, receivedLength, RecordBufferSize - receivedLength);
                read = await ((IAsyncSource)Context).ReadSegmentAsync2((ArraySegment<byte>)segment).ConfigureAwait2(false);
            }
            catch (SocketException)
            {
                LogFormat(LogLevel.Debug, StringLookup.GetString(3600), receivedLength);
                throw;
            }

            // A zero-byte read means end of stream: the connection is aborted and reported closed.
            if (read == 0)
            {
                LogFormat(LogLevel.Debug, StringLookup.GetString(3805), receivedLength);
                await AbortAsync().ConfigureAwait(false);
                RaiseClosed();
                return false;
            }

            receivedLength += read;
        }
        while (receivedLength < count);

        return true;
    }

    /// <summary>
    /// Returns the decrypted length of the next record in recordBuffer, or 0 when the stream ended
    /// before a header arrived.
    /// </summary>
    private async Task<int> ReadRecordAsync()
    {
        try
        {
            if (!await TaskExtensions2.WithTimeout(FillBufferAsync(TlsConstants.RecordHeaderLength), timeout).ConfigureAwait2(false))
            {
                return 0;
            }
        }
        catch (TimeoutException)
        {
            throw new TlsException(StringLookup.GetString(24030));
        }

        int recordLength = 0;
        // Bytes 1 and 2 of a TLS header form the version; anything outside major 1 to 3 is treated
        // as a possible SSL 2 header or an error.
        int version = (receiveBuffer[1] << 8) + receiveBuffer[2];
        if (version < 256 || version >= 1024)
        {
            // An SSL 2 style header is accepted only during negotiation.
            if (state == TlsVersion2.Negotiating)
            {
                // Length is taken from the low six bits of byte 0 and all of byte 1.
                recordLength = ((receiveBuffer[0] & 63) << 8) + receiveBuffer[1];
                if (recordLength > 0)
                {
                    byte messageType;
                    // Bit 7 of byte 0 clear puts the message type at byte 3, set puts it at byte
                    // 2.
                    if ((receiveBuffer[0] & 128) == 0)
                    {
                        messageType = receiveBuffer[3];
                    }
                    else
                    {
                        messageType = receiveBuffer[2];
                    }

                    if (messageType == 1)
                    {
                        // For message type 1 the header is rewritten in place: byte 0 becomes the
                        // type, the following bytes are shifted down and receivedLength shrinks by
                        // the bytes removed (3 here, 2 in the other branch).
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
                        recordLength = 0;
                    }
                }
            }

            // Not a usable record: the first four header bytes are attached as ASCII to a
            // protocol-version error.
            if (recordLength == 0)
            {
                LogBytes(LogLevel.Debug, StringLookup.GetString(3813), receiveBuffer, 0, receivedLength);
                string header = TextEncodings.AsciiEncoding.GetString(receiveBuffer, 0, 4);
                TlsException error = new TlsException(AlertCode.ProtocolVersion);
                error.Data[StringLookup.GetString(3720)] = header;
                throw error;
            }
        }
        else
        {
            // Standard TLS header: 16-bit body length in bytes 3 and 4 plus the header; a body of
            // 0x01 0x00 gives 256 + header.
            recordLength = (receiveBuffer[3] << 8) + receiveBuffer[4] + TlsConstants.RecordHeaderLength;
        }

        // Rejects lengths that cannot fit in receiveBuffer.
        if (recordLength > RecordBufferSize)
        {
            throw new TlsException(AlertCode.DecodeError);
        }

        // Keep reading until the whole record is buffered; a closed stream here is reported as an
        // error rather than returning 0.
        if (recordLength > receivedLength)
        {
            try
            {
                if (!await TaskExtensions2.WithTimeout(FillBufferAsync(recordLength), timeout).ConfigureAwait2(false))
                {
                    throw new TlsException(StringLookup.GetString(3712));
                }
            }
            catch (TimeoutException)
            {
                throw new TlsException(StringLookup.GetString(24030));
            }
        }

        using (await stateLock.LockAsync().ConfigureAwait2(false))
        {
            // A different version is allowed only during negotiation, where the peer's version is
            // adopted for all later records.
            if (negotiatedVersion != version)
            {
                if (state != TlsVersion2.Negotiating)
                {
                    throw new TlsException(AlertCode.ProtocolVersion);
                }

                // For a peer version below 768 a fixed five-byte sequence is passed to the
                // context's ReadSegmentAsync before the version is adopted.
                if (version < 768)
                {
                    byte[] response = new byte[] { 128, 3, 0, 0, 1 };
                    await ((IAsyncReader)Context).ReadSegmentAsync((ArraySegment<byte>)ArrayExtensions.AsSlice(response)).ConfigureAwait2(false);
                }

                negotiatedVersion = version;
            }
        }

        // The record is decrypted in recordBuffer and the remaining raw bytes are moved to the
        // front of receiveBuffer for the next call.
        Array.Copy(receiveBuffer, 0, recordBuffer, 0, recordLength);
        int length = activeReadCipher.TransformRecord(recordBuffer, recordLength);
        receivedLength -= recordLength;
        Array.Copy(receiveBuffer, recordLength, receiveBuffer, 0, receivedLength);
        return length;
    }

    /// <summary>
    /// Processes at most one record; a call made while another is in progress only yields the
    /// thread and returns.
    /// </summary>
    internal async Task ReceiveRecordAsync()
    {
        using (await stateLock.LockAsync().ConfigureAwait2(false))
        {
            if (receiving)
            {
                Thread.Sleep(0);
                return;
            }
            receiving = true;
        }

        // The receiving flag is cleared through ThenAsync once ProcessNextRecordAsync is done.
        await DelegateExtensions.ThenAsync(ProcessNextRecordAsync(), async () =>
        {
            using (await stateLock.LockAsync().ConfigureAwait2(false))
            {
                receiving = false;
            }
        }).ConfigureAwait(false);
    }

    private async Task ProcessNextRecordAsync()
    {
        Exception error = null;
        try
        {
            // activeReadCipher is null only after AbortAsync, so nothing more is read.
            if (activeReadCipher == null)
            {
                return;
            }

            int length = await ReadRecordAsync().ConfigureAwait2(false);
            if (length == 0)
            {
                return;
            }

            LogBytes(LogLevel.Verbose, StringLookup.GetString(3916), recordBuffer, 0, length);
            // Records with no body past the header are skipped; bodies are dispatched by content
            // type 20, 21, 22 or 23 as in the TLS standard.
            if (length > TlsConstants.RecordHeaderLength)
            {
                switch (recordBuffer[0])
                {
                    case 1:
                        await ProcessSsl2RecordAsync(recordBuffer, 0, length).ConfigureAwait(false);
                        break;
                    case 22:
                        await ProcessHandshakeAsync(recordBuffer, TlsConstants.RecordHeaderLength, length - TlsConstants.RecordHeaderLength).ConfigureAwait(false);
                        break;
                    case 20:
                        ProcessChangeCipherSpec(recordBuffer, TlsConstants.RecordHeaderLength, length - TlsConstants.RecordHeaderLength);
                        break;
                    case 21:
                        await ProcessAlertAsync(recordBuffer, TlsConstants.RecordHeaderLength, length - TlsConstants.RecordHeaderLength).ConfigureAwait(false);
                        break;
                    case 23:
                        await ProcessApplicationDataAsync(recordBuffer, TlsConstants.RecordHeaderLength, length - TlsConstants.RecordHeaderLength).ConfigureAwait(false);
                        break;
                    default:
                        socket.RaiseDebugEventBuffer(TlsDebugEventType.UnknownMessageType, ProxyType2.Received, SslVersion.Detailed, recordBuffer, TlsConstants.RecordHeaderLength, length - TlsConstants.RecordHeaderLength);
                        break;
                }
            }
        }
        catch (SocketException ex)
        {
            error = ex;
        }
        catch (Exception ex)
        {
            error = ex;
        }

        if (error != null)
        {
            // Every failure is routed through HandleErrorAsync, which closes the connection and
            // returns the exception thrown here.
            throw await HandleErrorAsync(error, StringLookup.GetString(3958)).ConfigureAwait2(false);
        }
    }

    /// <summary>
    /// Encrypts data into writeBuffer without sending it; callers follow with FlushWriteAsync.
    /// </summary>
    protected async Task SendRecordAsync(TlsContentType contentType, byte[] buffer, int offset, int count)
    {
        // Larger payloads are sent as full-size records first; for 40000 bytes that is 16384 and
        // 16384, then 7232 in this call.
        while (count > MaxFragmentLength)
        {
            await SendRecordAsync(contentType, buffer, offset, MaxFragmentLength).ConfigureAwait(false);
            offset += MaxFragmentLength;
            count -= MaxFragmentLength;
        }

        using (await writeLock.LockAsync().ConfigureAwait2(false))
        {
            // Body is placed after the header, which carries type, negotiated version and the
            // 16-bit body length.
            Array.Copy(buffer, offset, sendBuffer, TlsConstants.RecordHeaderLength, count);
            sendBuffer[0] = (byte)contentType;
            sendBuffer[1] = (byte)(negotiatedVersion >> 8);
            sendBuffer[2] = (byte)(negotiatedVersion & 255);
            sendBuffer[3] = (byte)(count >> 8);
            sendBuffer[4] = (byte)(count & 255);

            // With encryptionEnabled, each non-empty application-data record is preceded by an
            // encrypted zero-length application-data record.
            if (count > 0 && encryptionEnabled && contentType == TlsContentType.ApplicationData)
            {
                emptyRecordBuffer[0] = 23;
                emptyRecordBuffer[1] = sendBuffer[1];
                emptyRecordBuffer[2] = sendBuffer[2];
                emptyRecordBuffer[3] = 0;
                emptyRecordBuffer[4] = 0;
                LogBytes(LogLevel.Verbose, StringLookup.GetString(3936), emptyRecordBuffer, 0, TlsConstants.RecordHeaderLength);
                int emptyLength = activeWriteCipher.TransformRecord(emptyRecordBuffer, TlsConstants.RecordHeaderLength);
                writeBuffer.Write(emptyRecordBuffer, 0, emptyLength);
            }

            LogBytes(LogLevel.Verbose, StringLookup.GetString(3936), sendBuffer, 0, count + TlsConstants.RecordHeaderLength);
            // count becomes the encrypted record length, header included.
            count = activeWriteCipher.TransformRecord(sendBuffer, count + TlsConstants.RecordHeaderLength);

            // The change-cipher-spec record itself is encrypted with the old cipher; only later
            // records use the staged write cipher.
            if (contentType == TlsContentType.ChangeCipherSpec)
            {
                ICipher previous = activeWriteCipher;
                activeWriteCipher = nextWriteCipher;
                nextWriteCipher = null;
                if (previous != null)
                {
                    previous.Dispose();
                }
            }

            writeBuffer.Write(sendBuffer, 0, count);

            using (await stateLock.LockAsync().ConfigureAwait2(false))
            {
                writePending = true;
            }
        }
    }

    /// <summary>
    /// Sends everything queued in writeBuffer, then truncates it and clears writePending through
    /// ThenAsync; does nothing if empty.
    /// </summary>
    internal async Task FlushWriteAsync()
    {
        using (await writeLock.LockAsync().ConfigureAwait2(false))
        {
            if (writeBuffer.Length == 0L)
            {
                return;
            }

            await DelegateExtensions.ThenAsync(SendBufferedAsync(), async () =>
            {
                writeBuffer.SetLength(0L);
                using (await stateLock.LockAsync().ConfigureAwait2(false))
                {
                    writePending = false;
                }
            }).ConfigureAwait(false);
        }
    }

    private async Task SendBufferedAsync()
    {
        Segment<byte> data = new Segment<byte>(writeBuffer.GetBuffer(), 0, (int)writeBuffer.Length);
        await StreamExtensions2.WriteMemoryAsync(Context, data).ConfigureAwait(false);
    }

    /// <summary>
    /// Called when the handshake completes; ends the wait loops in ShutdownAsync and WriteAsync2.
    /// </summary>
    internal async Task SecureChannelAsync()
    {
        using (await stateLock.LockAsync().ConfigureAwait2(false))
        {
            if (state == TlsVersion2.Negotiating)
            {
                state = TlsVersion2.Secured;
            }
            negotiating = false;
        }

        socket.RaiseDebugEvent(TlsDebugEventType.Secured, ProxyType2.None, SslVersion.Normal);
    }

    /// <summary>
    /// Level 2 is fatal and description 0 is close-notify; both make the alert closing, which
    /// raises Closed and, after sending, sets the state Closed.
    /// </summary>
    protected async Task SendAlertAsync(byte level, byte description, bool skipAbort)
    {
        Alert alert = new Alert(level, description);
        byte[] data = alert.ToBytes();
        bool fatal = level == 2;
        bool close = fatal || description == 0;

        // During CloseAsync a call without skipAbort sends nothing and sets the state None; with
        // skipAbort the alert is sent but does not close.
        if (shuttingDown)
        {
            if (!skipAbort)
            {
                using (await stateLock.LockAsync().ConfigureAwait2(false))
                {
                    state = TlsVersion2.None;
                }
                return;
            }
            close = false;
        }

        socket.RaiseDebugEventBuffer(TlsDebugEventType.Alert, ProxyType2.Sent, SslVersion.Normal, data, 0, data.Length);
        if (close)
        {
            RaiseClosed();
        }

        await DelegateExtensions.CatchAsync(
            async () =>
            {
                await SendRecordAsync(alert.ContentType, data, 0, data.Length).ConfigureAwait(false);
                await FlushWriteAsync().ConfigureAwait(false);
                if (!close)
                {
                    return;
                }

                using (await stateLock.LockAsync().ConfigureAwait2(false))
                {
                    state = TlsVersion2.Closed;
                    await ((IAsyncReader)Context).CloseAsync2().ConfigureAwait(false);
                }

                if (skipAbort)
                {
                    return;
                }

                await AbortAsync().ConfigureAwait(false);
            },
            async error =>
            {
                await AbortAsync().ConfigureAwait(false);
                // Socket and disposed-object failures while sending a closing alert are ignored
                // because the connection is ending anyway.
                if ((error is SocketException || error is ObjectDisposedException) && close)
                {
                    return;
                }

                throw await HandleErrorAsync(error, StringLookup.GetString(3854)).ConfigureAwait2(false);
            }).ConfigureAwait(false);
    }

    /// <summary>
    /// Refused when the Alerts write side is closed, or the state is None or Closed.
    /// </summary>
    public async Task WriteAsync2(byte[] buffer, int offset, int count)
    {
        Alerts.ThrowIfWriteClosed(WrapException);
        using (await sendLock.LockAsync().ConfigureAwait2(false))
        {
            bool busy;
            using (await stateLock.LockAsync().ConfigureAwait2(false))
            {
                if (state == TlsVersion2.None)
                {
                    throw new TlsException(StringLookup.GetString(3194));
                }
                if (state == TlsVersion2.Closed)
                {
                    throw new InvalidOperationException(StringLookup.GetString(4043));
                }
                busy = negotiating;
            }

            // Polls every millisecond until negotiation finishes, holding sendLock so other
            // writers wait too.
            while (busy)
            {
                await CompletedTasks.Delay(1).ConfigureAwait(false);
                using (await stateLock.LockAsync().ConfigureAwait2(false))
                {
                    busy = negotiating;
                }
            }

            await SendRecordAsync(TlsContentType.ApplicationData, buffer, offset, count).ConfigureAwait(false);
            await DelegateExtensions.CatchAsync(
                () => FlushWriteAsync(),
                async error =>
                {
                    throw await HandleErrorAsync(error, StringLookup.GetString(3885)).ConfigureAwait2(false);
                }).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns 0 only at end of stream: state Closed with no buffered application data.
    /// </summary>
    public async Task<int> ReadAsyncInternal(byte[] buffer, int offset, int count, bool singleRecord)
    {
        Alerts.ThrowIfReadClosed(WrapException);
        using (await readLock.LockAsync().ConfigureAwait2(false))
        {
            using (await stateLock.LockAsync().ConfigureAwait2(false))
            {
                if (state == TlsVersion2.None)
                {
                    throw new TlsException(StringLookup.GetString(3194));
                }
                if (applicationData.Length == 0L && state == TlsVersion2.Closed)
                {
                    return 0;
                }
            }

            return await ReadBufferedAsync(buffer, offset, count, singleRecord).ConfigureAwait2(false);
        }
    }

    /// <summary>
    /// Receives records until application data is buffered or the connection is Closed, then copies
    /// out as much as fits.
    /// </summary>
    private async Task<int> ReadBufferedAsync(byte[] buffer, int offset, int count, bool singleRecord)
    {
        while (true)
        {
            using (await stateLock.LockAsync().ConfigureAwait2(false))
            {
                if (applicationData.Length > 0L)
                {
                    break;
                }
                if (state == TlsVersion2.Closed)
                {
                    return 0;
                }
            }

            await ReceiveRecordAsync().ConfigureAwait(false);
            // With singleRecord only one record is processed, so the copy below can return 0 when
            // that record held no application data.
            if (singleRecord)
            {
                break;
            }
        }

        // Surplus stays buffered; 10 buffered bytes and count 4 return 4 and leave 6.
        int length = Math.Min(count, (int)applicationData.Length);
        Array.Copy(applicationData.GetBuffer(), 0, buffer, offset, length);
        applicationData.DiscardPrefix(length);
        return length;
    }

    /// <summary>
    /// Starts negotiation and pumps records until SecureChannelAsync clears negotiating; a second
    /// call made while one runs returns at once.
    /// </summary>
    public async Task ShutdownAsync()
    {
        using (await stateLock.LockAsync().ConfigureAwait2(false))
        {
            if (negotiating)
            {
                return;
            }
            negotiating = true;
        }

        if ((Policy.Version & TlsVersion.SSL30) != 0)
        {
            LogMessage(LogLevel.Info, StringLookup.GetString(4088));
        }

        await NegotiateAsync().ConfigureAwait(false);

        while (negotiating)
        {
            await ReceiveRecordAsync().ConfigureAwait(false);
            if (state != TlsVersion2.Closed)
            {
                continue;
            }

            // With AllowUnexpectedClose a peer close during negotiation ends the loop without
            // error.
            if ((Policy.ConfigHandler & ConfigHandler.AllowUnexpectedClose) != 0)
            {
                negotiating = false;
                break;
            }

            LogMessage(LogLevel.Debug, StringLookup.GetString(4000));
            string message = StringLookup.GetString(3712);
            if (Policy.Version == TlsVersion.SSL30)
            {
                message += StringLookup.GetString(2155);
            }

            TlsException error = new TlsException(message);
            error.SetProblemType(ErrorCode3.ConnectionClosed);
            throw error;
        }

        // Reached after negotiation completes or an allowed close; enables both directions in
        // Alerts.
        Alerts.IsSendEnabled = Alerts.IsReceiveEnabled = true;
    }

    /// <summary>
    /// Acts only when the state is Secured; throws while negotiating or already shutting down.
    /// </summary>
    public async Task CloseAsync()
    {
        using (await stateLock.LockAsync().ConfigureAwait2(false))
        {
            if (negotiating || shuttingDown)
            {
                throw new TlsException(StringLookup.GetString(2094));
            }
            if (state != TlsVersion2.Secured)
            {
                return;
            }
            shuttingDown = true;
        }

        // With NoCloseNotify the connection is just marked Closed, and only if no receive or
        // unsent write is in progress.
        if ((Policy.ConfigHandler & ConfigHandler.NoCloseNotify) != 0)
        {
            if (receiving || writePending)
            {
                throw new TlsException(StringLookup.GetString(2094));
            }

            using (await stateLock.LockAsync().ConfigureAwait2(false))
            {
                state = TlsVersion2.Closed;
            }
            return;
        }

        // Sends a warning-level close-notify, then reads records while the state remains Secured.
        await SendAlertAsync(1, 0, true).ConfigureAwait(false);

        while (state == TlsVersion2.Secured)
        {
            await ReceiveRecordAsync().ConfigureAwait(false);
        }

        if (state == TlsVersion2.Closed)
        {
            throw new TlsException(StringLookup.GetString(3712));
        }
    }

    /// <summary>
    /// Raises the Closed debug event at most once per connection.
    /// </summary>
    private void RaiseClosed()
    {
        if (closedRaised)
        {
            return;
        }
        closedRaised = true;
        socket.RaiseDebugEvent(TlsDebugEventType.Closed, ProxyType2.None, SslVersion.Normal);
    }

    /// <summary>
    /// Returns the exception callers should throw, after closing the connection and, where
    /// possible, telling the peer.
    /// </summary>
    private async Task<Exception> HandleErrorAsync(Exception error, string context)
    {
        LogFormat(LogLevel.Debug, context + StringLookup.GetString(2193), error);
        bool wrap = true;
        TlsException tlsError = error as TlsException;
        SocketException socketError = error as SocketException;
        int errorCode = socketError == null ? 0 : NetworkHelper.ErrorCode(socketError);
        // Winsock codes 10038, 10053 and 10054 (not a socket, connection aborted, connection
        // reset) become a connection-closed TlsException that is returned unwrapped.
        if (errorCode == 10038 || errorCode == 10053 || errorCode == 10054)
        {
            tlsError = new TlsException(StringLookup.GetString(3712), error);
            tlsError.SetProblemType(ErrorCode3.ConnectionClosed);
            wrap = false;
            error = tlsError;
        }

        // Only the first error closes the connection; later ones skip straight to raising Closed.
        if (state != TlsVersion2.Closed)
        {
            using (await stateLock.LockAsync().ConfigureAwait2(false))
            {
                state = TlsVersion2.Closed;
            }

            // When the error came from an alert the peer sent, no alert is sent back and the
            // connection is aborted.
            if (tlsError != null && tlsError.AlertReceived)
            {
                await AbortAsync().ConfigureAwait(false);
            }
            else
            {
                byte description;
                if (tlsError != null && tlsError.Alert != null)
                {
                    description = tlsError.Alert.Description;
                }
                else
                {
                    // 80 is the TLS internal_error description, used when the error carries no
                    // alert.
                    description = 80;
                }

                try
                {
                    await SendAlertAsync(2, description, true).ConfigureAwait(false);
                }
                catch
                {
                }
            }
        }

        RaiseClosed();

        // TlsExceptions are wrapped in a new one, except the connection-closed one built above;
        // other errors become a fatal internal-error TlsException.
        if (tlsError != null)
        {
            if (wrap)
            {
                return new TlsException(tlsError.Message, tlsError);
            }
            return tlsError;
        }

        return new TlsException(RecordFlag.Fatal, AlertCode.InternalError, error.Message, error);
    }

    /// <summary>
    /// Marks the state Closed, aborts Alerts, closes the context and disposes all four ciphers;
    /// failures here are swallowed.
    /// </summary>
    private async Task AbortAsync()
    {
        using (await stateLock.LockAsync().ConfigureAwait2(false))
        {
            state = TlsVersion2.Closed;
            Alerts.Abort();
            try
            {
                await ((IClosable)Context).CloseAsync().ConfigureAwait(false);

                if (activeReadCipher != null)
                {
                    activeReadCipher.Dispose();
                    activeReadCipher = null;
                }
                if (activeWriteCipher != null)
                {
                    activeWriteCipher.Dispose();
                    activeWriteCipher = null;
                }
                if (nextReadCipher != null)
                {
                    nextReadCipher.Dispose();
                    nextReadCipher = null;
                }
                if (nextWriteCipher != null)
                {
                    nextWriteCipher.Dispose();
                    nextWriteCipher = null;
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// An already Closed connection is only aborted; otherwise it is marked Closed, Alerts
    /// cancelled, the send side shut down and then aborted with errors swallowed.
    /// </summary>
    public async Task ResetAsync()
    {
        LogMessage(LogLevel.Debug, StringLookup.GetString(2187));

        TlsVersion2 currentState;
        using (await stateLock.LockAsync().ConfigureAwait2(false))
        {
            currentState = state;
        }

        if (currentState == TlsVersion2.Closed)
        {
            await AbortAsync().ConfigureAwait(false);
            return;
        }

        using (await stateLock.LockAsync().ConfigureAwait2(false))
        {
            state = TlsVersion2.Closed;
            Alerts.Cancel();
        }

        await DelegateExtensions.ThenAsync(ReadApplicationDataAsync(), async () =>
        {
            await DelegateExtensions.SwallowAsync(AbortAsync).ConfigureAwait(false);
            Alerts.Complete();
        }).ConfigureAwait(false);
    }

    public async Task ReadApplicationDataAsync()
    {
        await ShutdownSocketAsync(SocketShutdown.Send).ConfigureAwait(false);
    }

    /// <summary>
    /// Receive only disables receiving; Send and Both send close-notify once, with later callers
    /// awaiting the same ShutdownTask.
    /// </summary>
    public async Task ShutdownSocketAsync(SocketShutdown how)
    {
        if (how == SocketShutdown.Receive)
        {
            Alerts.IsReceiveEnabled = false;
            return;
        }

        try
        {
            if (Alerts.TryBeginShutdown())
            {
                await SendCloseNotifyAsync().ConfigureAwait(false);
            }
            else
            {
                await Alerts.ShutdownTask.ConfigureAwait(false);
            }
        }
        finally
        {
            // EndShutdown runs even if sending failed, and Both also disables receiving.
            if (how == SocketShutdown.Both)
            {
                Alerts.IsReceiveEnabled = false;
            }
            Alerts.EndShutdown();
        }
    }

    /// <summary>
    /// Skipped when the state is None or NoShutdownAlert is set; send failures are swallowed.
    /// </summary>
    private async Task SendCloseNotifyAsync()
    {
        try
        {
            if (state == TlsVersion2.None || (Policy.ConfigHandler & ConfigHandler.NoShutdownAlert) != 0)
            {
                return;
            }

            await SendAlertAsync(1, 0, true).ConfigureAwait(false);
        }
        catch
        {
        }
    }
}
